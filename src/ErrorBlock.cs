/*
 * Holds one recorded error (method, message, note, query and time), and ToString joins them, with
 * HTML markup, into one string.
 */
using System;

namespace EvvoRix
{
	public class ErrorBlock
	{
		public string Method {get; set;}
		public string Message {get; set;}
		public string Note {get; set;}
		public string Query {get; set;}
		public DateTime dt {get; set;}
		public override string ToString()
		{
			return dt.ToString() + " " + tt.CT(Method, "<b>", ":</b> ") + Message + "<br />" +
				tt.CT(Note, "<b>Note:</b> ", ":<br />") + tt.CT(Query, "<b>Query:</b> ", "<br />");
		}
	}
}
