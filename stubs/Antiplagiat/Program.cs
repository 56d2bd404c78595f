// A stand-in for the plagiarism-check web service that EvvoRix.AntiplagiatKit calls, for
// machines where the service can't be had. It listens with System.Net.HttpListener on
// 127.0.0.1, keeps uploaded documents and an index of documents in memory, and scores a check
// as the share of the document's word 3-grams found in the indexed documents other than itself.
//
//   mono Antiplagiat.exe PORT
using System;
using System.Threading;

namespace AntiplagiatStub
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: mono Antiplagiat.exe PORT");
				return 2;
			}
			var service = new AntiplagiatService(int.Parse(args[0]));
			service.Start();
			Console.WriteLine("Plagiarism-check stand-in at {0}", service.BaseUrl);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
