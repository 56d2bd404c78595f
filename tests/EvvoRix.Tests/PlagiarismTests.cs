/*
 * Tests AntiplagiatKit client calls against an in-process AntiplagiatStub service listening on a
 * loopback port. The first test uploads a text, then adds and removes a similar document in the
 * index, checking the score after each refresh. The second checks that service errors and an
 * unreachable address come back as results or null, with the reason written to the error log.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using EvvoRix;
using Xunit;

public class PlagiarismTests
{
	static int FreePort()
	{
		// Port 0 lets the operating system choose a free port. The listener is stopped right away
		// so the stub can bind that number.
		var l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	const string Text = "Все счастливые семьи похожи друг на друга, каждая несчастливая семья несчастлива по-своему.";

	[Fact]
	public void PlagiarismCheck()
	{
		var service = new AntiplagiatStub.AntiplagiatService(FreePort());
		service.Start();
		string url = service.BaseUrl;
		string path = Path.GetTempFileName();
		File.WriteAllText(path, Text);
		try
		{
			var up = AntiplagiatKit.UploadFile(url, new apFileData { FilePath = path, Title = "Анна Каренина", Author = "Толстой", PublishYear = 1877, OriginalFileName = "anna.txt" });
			Assert.Equal("anna.txt", up.FileName);
			var check = AntiplagiatKit.GetCheckStatus(url, up.FileId);
			Assert.Equal(CheckStatus.Ready, check.Status);
			// Nothing else is indexed yet, so the new upload scores 0.
			Assert.Equal(0f, check.Score);

			var other = AntiplagiatKit.AddToIndex(url, new apAddToIndexParams { filename = "copy.txt", body = "Эпиграф. " + Text, title = "Копия" });
			Assert.NotEqual(up.FileId, other.FileId);
			// Indexing a text that contains the upload does not change the stored score; only
			// RefreshCheckData recomputes it.
			Assert.Equal(0f, AntiplagiatKit.GetCheckStatus(url, up.FileId).Score);
			Assert.True(AntiplagiatKit.RefreshCheckData(url, up.FileId).Score > 0.99f);

			Assert.Null(AntiplagiatKit.RemoveFromIndex(url, other.FileId).ErrorMessage);
			Assert.Equal(0f, AntiplagiatKit.RefreshCheckData(url, up.FileId).Score);

			Assert.Null(AntiplagiatKit.AddToIndex(url, up.FileId).ErrorMessage);
			// Indexing the upload itself still leaves its refreshed score at 0, so a document is
			// not matched against its own copy.
			Assert.Equal(0f, AntiplagiatKit.RefreshCheckData(url, up.FileId).Score);
			Assert.Equal(url, AntiplagiatKit.GetProvider(url).Url);
		}
		finally
		{
			File.Delete(path);
			service.Stop();
		}
	}

	[Fact]
	public void ServiceErrorsComeBackAsResults()
	{
		var service = new AntiplagiatStub.AntiplagiatService(FreePort());
		service.Start();
		try
		{
			// An unknown file id comes back as an ErrorMessage on the result, not as an exception.
			Assert.NotNull(AntiplagiatKit.GetCheckStatus(service.BaseUrl, "999").ErrorMessage);
			Assert.NotNull(AntiplagiatKit.RemoveFromIndex(service.BaseUrl, "999").ErrorMessage);
			tt.aErr = null;
			Assert.Null(AntiplagiatKit.GetProvider(service.BaseUrl + "nowhere"));
			Assert.Contains("404", tt.GetLastErrorMessage());
		}
		finally
		{
			service.Stop();
		}
		tt.aErr = null;
		// This port is free, so no service answers there. The call returns null and logs the
		// failing URL with "CheckDocument" appended.
		string dead = "http://127.0.0.1:" + FreePort() + "/";
		Assert.Null(AntiplagiatKit.GetCheckStatus(dead, "1"));
		Assert.Contains(dead + "CheckDocument", tt.GetLastErrorMessage());
	}
}
