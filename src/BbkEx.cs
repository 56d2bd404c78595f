/*
 * Collects classification numbers from the 084 or 686 tags (mf.URT picks by MARC flavour), keeping
 * subfield a values that are non-empty together with their scheme from subfield 2. Returns one
 * string per scheme, such as "ББК 1+2". Scheme display names come from a configured key:value
 * list, which is loaded once into a shared instance.
 */
using System.Collections.Generic;
using System.Linq;

namespace EvvoRix {
	public class BbkEx {
		public static BbkEx Current { get; set; }
		private List<KeyValue> CodeTypes { get; set; }
					
		public BbkEx() {
			Current = this;
			LoadCodeTypes();
		}

        public void LoadCodeTypes() {
			var s = tt.GetProp("BiblioParams.CodeTypes", "bbk:ББК", -1);
            CodeTypes = tt.ToList(s, ",").ConvertAll(x => tt.Div(x, ":"));
		}

		public static List<string> Get(MarcRecord rec) {
			if (Current == null) new BbkEx();
			var numbers = rec.GetTags(mf.URT("084", "686")).ConvertAll(x => new KeyVal( x.GetSubTag("2"), x.GetSubTag("a")))
					.FindAll(x => tt.IsOn(x.Val));
			// GroupBy is deferred and only enumerates in the last loop, so the groups use the keys
			// rewritten in the loop below.
			var groups = numbers.GroupBy(x => x.Key);
			var lst = new List<string>();

			foreach (var kv in numbers) {
				if (tt.IsOff(kv.Key)) {
					kv.Key = "ББК";
				} 
				var ct = Current.CodeTypes.Find(x => kv.Key.Contains(x.Key));
				if (ct != null) kv.Key = ct.Value;
			}

			foreach (var g in groups) {
				lst.Add(
                    g.Key+" "+tt.ToStr(new List<string>(g.Select(x => x.Val)), "+")
                    );
			}

			return lst;
		}
	}
}
