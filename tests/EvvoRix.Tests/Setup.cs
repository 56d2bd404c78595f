using System.Collections.Generic;
using EvvoRix;
using Xunit;

// The tests share static state (db.GetDbConn, tt.GetProp), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Env
{
	public static Dictionary<string, string> Props = new Dictionary<string, string>();

	// A db with the MARC format set, handed in through db.GetDbConn; settings from Props.
	public static void Format(string format)
	{
		var d = new db();
		d.SetFormat(format);
		db.GetDbConn = () => d;
		Settings();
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
