using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EvlaZa.Tests;

public class DownloadTests : AppTest
{
	string Downloads => Path.Combine(Folder, "device", "Download");

	MainPage StartOnPortal()
	{
		StoreSettings();
		Phone.Start();
		Shows("Oturum: Ayşe Yılmaz (E011)");
		return (MainPage)Phone.Page;
	}

	bool Recorded(string text, double seconds = 5) => Device.RunUntil(() => Device.Records.ToArray().Any(r => r.Contains(text)), seconds);

	[Fact]
	public void PdfLinkGoesToTheSystemDownloadManager()
	{
		StartOnPortal();
		Run($"link {Url}/palet/1001.pdf");

		Assert.Matches($@"DownloadManager.Enqueue {Url}/palet/1001.pdf → .*/Download/palet_fisi_\d{{8}}_\d{{6}}\.pdf ""Palet Fişi İndiriliyor"" .*VisibleNotifyCompleted",
			Device.Records.Single(r => r.StartsWith("DownloadManager")));
		Assert.Equal(Url, Phone.WebView!.Url);
	}

	[Fact]
	public void AttachmentIsSavedNotifiedAndOpenedThroughFileProvider()
	{
		StartOnPortal();
		Run($"link {Url}/api/palet_fisi.php?palet=1001");
		Shows("ALERT «Belge Açılsın mı?»");

		Assert.StartsWith("%PDF-", File.ReadAllText(Path.Combine(Downloads, "palet_1001.pdf")));
		Assert.True(Recorded("\"Palet Fişi İndirildi\" palet_1001.pdf"));
		Assert.Contains("İndirildi", Phone.Render());
		Run("yes");
		Assert.True(Recorded("→ android.intent.action.VIEW content://com.evlaza.app.fileprovider/downloads/palet_1001.pdf application/pdf [GrantReadUriPermission, NewTask]"));
	}

	[Fact]
	public void FileNameComesFromContentDispositionWithoutItsPath()
	{
		var listener = new CustomDownloadListener(StartOnPortal());
		var pdf = $"{Url}/palet/1002.pdf";
		listener.OnDownloadStart(pdf, null, "attachment; filename=\"../../fis.pdf\"", "application/pdf", -1);
		Assert.True(Device.RunUntil(() => File.Exists(Path.Combine(Downloads, "fis.pdf")), 5));
		listener.OnDownloadStart(pdf, null, "attachment", "application/pdf", -1);
		Assert.True(Device.RunUntil(() => Directory.GetFiles(Downloads, "palet_fisi_*.pdf").Length == 1, 5));
		Assert.Equal(2, Directory.GetFiles(Downloads).Length);
	}

	[Fact]
	public void FailedDownloadsReportAndReturnToSystemStatus()
	{
		var listener = new CustomDownloadListener(StartOnPortal());
		Run($"link {Url}/api/palet_fisi.php?palet=9999");
		Shows("İndirme Başarısız");

		listener.OnDownloadStart("http://127.0.0.1:9/fis.pdf", null, null, null, -1);
		Shows("İndirme Hatası");
		Shows("Bağlı: depo", 5);
		Assert.False(Directory.Exists(Downloads));
	}

	[Fact]
	public void PortalCookiesAreNotSentToAnotherHost()
	{
		var listener = new CustomDownloadListener(StartOnPortal());
		Android.Webkit.CookieManager.Instance.SetCookie("https://portal.example", "PHPSESSID=oturum");
		var other = new TcpListener(IPAddress.Loopback, 0);
		other.Start();
		var request = Task.Run(() =>
		{
			using var client = other.AcceptTcpClient();
			var buffer = new byte[4096];
			var text = Encoding.ASCII.GetString(buffer, 0, client.GetStream().Read(buffer));
			client.GetStream().Write("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n"u8);
			return text;
		});
		listener.OnDownloadStart($"http://localhost:{((IPEndPoint)other.LocalEndpoint).Port}/fis.pdf", null, "attachment", "application/pdf", -1);
		Assert.True(request.Wait(5000));
		Assert.StartsWith("GET /fis.pdf", request.Result);
		Assert.DoesNotContain("oturum", request.Result);
		other.Stop();
	}
}
