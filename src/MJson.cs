/*
 * Reads values from a JObject by JSON path and converts them to string, int, double or float,
 * giving "" or 0 when the token is missing.
 */
using System;
using Newtonsoft.Json.Linq;

namespace EvvoRix {
	public static class MJson {
		public static object AsObject(this JObject jo, string key) {
			try {
				// Any exception from SelectToken, such as one caused by a malformed path, becomes
				// null, so the typed readers fall back to their defaults.
				return jo.SelectToken(key);
			} catch (Exception) {
				return null;
			}
		}

		public static string AsString(this JObject jo, string key) {
			object obj = jo.AsObject(key);
			return (obj == null) ? "" : obj.ToString();
		}

		public static int AsInt(this JObject jo, string key) {
			object obj = jo.AsObject(key);
			return obj == null ? 0 : tt.ToInteger(obj.ToString());
		}

		public static double AsDouble(JObject jo, string key) {
			object obj = jo.AsObject(key);
			return obj == null ? 0 : tt.ToDouble(obj.ToString());
		}

		public static float AsFloat(this JObject jo, string key) {
			object obj = jo.AsObject(key);
			return obj == null ? 0 : tt.ToFloat(obj.ToString());
		}
	}
}
