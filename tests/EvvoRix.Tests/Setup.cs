using System;
using System.Collections.Generic;
using System.IO;
using EvvoRix;
using Xunit;

// The tests share static state (db.GetDbConn, tt.GetProp), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Env
{
	// The library joins file names straight onto AppDomain.BaseDirectory, which .NET Framework
	// ends with a separator; the test runner's domain under Mono does not.
	static Env()
	{
		var baseDir = AppDomain.CurrentDomain.BaseDirectory;
		if (!baseDir.EndsWith("/"))
		{
			var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(AppDomain.CurrentDomain);
			setup.ApplicationBase = baseDir + "/";
		}
	}

	public static Dictionary<string, string> Props = new Dictionary<string, string>();

	// A db with the MARC format set, handed in through db.GetDbConn; settings from Props.
	public static void Format(string format)
	{
		var d = new db();
		d.SetFormat(format);
		db.GetDbConn = () => d;
		Settings();
	}

	// A SQL Server stand-in of its own on a free port, connected and with the shipped schema.
	public static SqlServerStub.TdsServer Database()
	{
		var server = new SqlServerStub.TdsServer(0, ":memory:");
		server.Start();
		Settings();
		tt.aErr = null;
		SiglaDef.aPrior = null;
		db.SetSingleConnection("Data Source=127.0.0.1," + server.Port + ";Initial Catalog=evvorix;User ID=sa;Password=x");
		Assert.True(db.conn.ExecScript(tt.LoadScript(Path.Combine(tt.GetAppPath(), "sql", "EvvoRix.sql"))), tt.GetLastErrorMessage());
		return server;
	}

	public static void Settings()
	{
		Props.Clear();
		tt.GetProp = (name, dVal, staffId) => Props.TryGetValue(name, out var v) ? v : dVal;
	}

	// A record from "TAG" + "IN" + "$a..." lines, $ standing for the subfield separator.
	public static MarcRecord Rec(params string[] tags)
	{
		var rec = new MarcRecord();
		foreach (var t in tags)
			rec.Add(new MarcTag(t.Replace('$', '\x1F')));
		return rec;
	}
}
