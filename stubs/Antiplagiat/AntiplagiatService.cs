// Part of the plagiarism-check stand-in (see Program.cs): the service itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace AntiplagiatStub
{
	public enum CheckStatus { NotStarted, InProgress, Ready, Failed }

	public class FileData
	{
		public string FilePath { get; set; }
		public string Title { get; set; }
		public string Author { get; set; }
		public int PublishYear { get; set; }
		public string OriginalFileName { get; set; }
	}

	public class IndexParams
	{
		public string filename;
		public string body;
		public string authors;
		public string title;
	}

	public class Result
	{
		public string FileName { get; set; }
		public string ErrorMessage { get; set; }
		public string FileId { get; set; }
		public string Url { get; set; }
		public float Score { get; set; }
		[JsonConverter(typeof(StringEnumConverter))]
		public CheckStatus Status { get; set; }
	}

	class Document
	{
		public string Id, FileName, Title, Author, Text;
		public int PublishYear;
		public HashSet<string> Shingles;
		public CheckStatus Status = CheckStatus.NotStarted;
		public float Score;
	}

	/// <summary>
	/// POST UploadFile, POST/PUT CheckDocument, GET/POST/DELETE Indexing, GET on the base address.
	/// </summary>
	public class AntiplagiatService
	{
		readonly HttpListener listener = new HttpListener();
		readonly Dictionary<string, Document> docs = new Dictionary<string, Document>();
		readonly HashSet<string> index = new HashSet<string>();
		int lastId;

		public string BaseUrl { get; private set; }

		public AntiplagiatService(int port)
		{
			BaseUrl = "http://127.0.0.1:" + port + "/";
			listener.Prefixes.Add(BaseUrl);
		}

		public void Start()
		{
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			listener.Stop();
		}

		void Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext ctx;
				try { ctx = listener.GetContext(); }
				catch (Exception) { return; }
				try
				{
					string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
					Result res;
					lock (docs)
						res = Handle(ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath.Trim('/'), body);
					Reply(ctx, res == null ? 404 : 200, res ?? new Result { ErrorMessage = "Not found" });
				}
				catch (Exception ex)
				{
					Reply(ctx, 400, new Result { ErrorMessage = ex.Message, Status = CheckStatus.Failed });
				}
			}
		}

		static void Reply(HttpListenerContext ctx, int status, Result res)
		{
			byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(res));
			ctx.Response.StatusCode = status;
			ctx.Response.ContentType = "application/json";
			ctx.Response.OutputStream.Write(data, 0, data.Length);
			ctx.Response.Close();
		}

		Result Handle(string method, string path, string body)
		{
			var parts = path.Split('/');
			switch (method + " " + parts[0])
			{
				case "GET ":
					return new Result { Url = BaseUrl, FileName = "Plagiarism-check stand-in", Status = CheckStatus.Ready };
				case "POST UploadFile":
					var fd = JsonConvert.DeserializeObject<FileData>(body);
					return Describe(Add(File.ReadAllText(fd.FilePath), fd.OriginalFileName ?? Path.GetFileName(fd.FilePath), fd.Title, fd.Author, fd.PublishYear));
				case "POST CheckDocument":
				case "PUT CheckDocument":
					var doc = Find(JsonConvert.DeserializeObject<string>(body));
					if (doc == null)
						return Unknown();
					if (method == "PUT" || doc.Status != CheckStatus.Ready)
						Check(doc);
					return Describe(doc);
				case "GET Indexing":
				case "DELETE Indexing":
					var d = Find(parts.Length > 1 ? parts[1] : "");
					if (d == null)
						return Unknown();
					if (method == "GET")
						index.Add(d.Id);
					else
						index.Remove(d.Id);
					return Describe(d);
				case "POST Indexing":
					var p = JsonConvert.DeserializeObject<IndexParams>(body);
					var added = Add(p.body ?? "", p.filename, p.title, p.authors, 0);
					index.Add(added.Id);
					return Describe(added);
			}
			return null;
		}

		Document Find(string id)
		{
			Document doc;
			return id != null && docs.TryGetValue(id, out doc) ? doc : null;
		}

		static Result Unknown()
		{
			return new Result { ErrorMessage = "Unknown document id", Status = CheckStatus.Failed };
		}

		Document Add(string text, string fileName, string title, string author, int year)
		{
			var doc = new Document { Id = (++lastId).ToString(), Text = text, FileName = fileName, Title = title, Author = author, PublishYear = year, Shingles = Shingles(text) };
			docs[doc.Id] = doc;
			return doc;
		}

		Result Describe(Document doc)
		{
			return new Result { FileId = doc.Id, FileName = doc.FileName, Url = BaseUrl + "Indexing/" + doc.Id, Score = doc.Score, Status = doc.Status };
		}

		// The share of the document's 3-grams that some other indexed document also has.
		void Check(Document doc)
		{
			var others = new HashSet<string>(index.Where(id => id != doc.Id).SelectMany(id => docs[id].Shingles));
			doc.Score = doc.Shingles.Count == 0 ? 0 : (float)doc.Shingles.Count(s => others.Contains(s)) / doc.Shingles.Count;
			doc.Status = CheckStatus.Ready;
		}

		static HashSet<string> Shingles(string text)
		{
			var words = Regex.Matches(text.ToLowerInvariant(), @"\w+").Cast<Match>().Select(m => m.Value).ToList();
			int n = Math.Min(3, words.Count);
			var set = new HashSet<string>();
			for (int i = 0; n > 0 && i + n <= words.Count; i++)
				set.Add(string.Join(" ", words.Skip(i).Take(n)));
			return set;
		}
	}
}
