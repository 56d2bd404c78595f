// The EvvoRix example: connects, applies the shipped schema, saves a RUSMARC book record,
// loads it back by its DOC_ID and prints its bibliographic description.
//
//   MONO_IOMAP=all mono Example.exe "Data Source=127.0.0.1,14330;Initial Catalog=evvorix;User ID=sa;Password=x"
using System;
using System.IO;
using EvvoRix;

public static class Program
{
	public static int Main(string[] args)
	{
		if (args.Length < 1)
		{
			Console.Error.WriteLine("usage: mono Example.exe CONNECTION-STRING");
			return 2;
		}
		tt.GetProp = (name, dVal, staffId) => dVal;
		db.SetSingleConnection(args[0]);
		if (!db.conn.IsConnected())
		{
			Console.Error.WriteLine(tt.GetLastErrorMessage());
			return 1;
		}
		if (!db.conn.IsTableExists("DOC") && !db.conn.ExecScript(tt.LoadScript(Path.Combine(tt.GetAppPath(), "sql", "EvvoRix.sql"))))
		{
			Console.Error.WriteLine(tt.GetLastErrorMessage());
			return 1;
		}

		var rec = new MarcRecord();
		rec.SetSubTag("200a", "Война и мир");
		rec.SetSubTag("200f", "Лев Толстой");
		rec.SetSubTag("205a", "2-е изд.");
		rec.SetSubTag("210a", "М.");
		rec.SetSubTag("210c", "Наука");
		rec.SetSubTag("210d", "2001");
		rec.SetSubTag("215a", "350 с.");
		rec.SetSubTag("010a", "978-5-02-000000-1");
		rec.AddAuthors("Толстой Л. Н.");
		if (!rec.SaveRec())
		{
			Console.Error.WriteLine(tt.GetLastErrorMessage());
			return 1;
		}

		var back = MarcRecord.Load(rec.DocId);
		Console.WriteLine("DOC_ID {0}", back.DocId);
		Console.WriteLine(back.GetBiblio(true));
		return 0;
	}
}
