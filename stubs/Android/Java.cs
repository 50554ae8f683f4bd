// Stand-in for Java's and Xamarin's binding types on this machine, which has no Android runtime.
namespace Java.Lang
{
	public class Object : IDisposable
	{
		public void Dispose() { }
	}
}

namespace Java.IO
{
	public class File : Java.Lang.Object
	{
		public File(string path) => AbsolutePath = System.IO.Path.GetFullPath(path);
		public string AbsolutePath { get; }
		public bool Exists() => System.IO.File.Exists(AbsolutePath) || Directory.Exists(AbsolutePath);
	}
}

namespace Java.Interop
{
	/// <summary>Exports a method to Java (and so to page script) under this name.</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class ExportAttribute(string name) : Attribute
	{
		public string Name { get; } = name;
	}
}

namespace Android.Runtime
{
	public enum JniHandleOwnership { DoNotTransfer, TransferLocalRef, TransferGlobalRef }
}
