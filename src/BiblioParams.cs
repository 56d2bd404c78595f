/*
 * Holds process-wide bibliographic display settings as static members. AreaOfNotes picks one of
 * two note-area strings by mf.MARC21 on every read, so both strings need values before it is used.
 */
namespace EvvoRix {
    public static class BiblioParams {

        public static string usAreaOfNotes;
        public static string rusAreaOfNotes;
        public static int ShowPrice {
            get; set;
        }

        public static bool RespAuth {
            get; set;
        }

        public static bool ShowFullAuthName {
            get; set;
        }

        public static string AreaOfNotes {
            get {
                if (mf.MARC21) {
                    return usAreaOfNotes;
                } else {
                    return rusAreaOfNotes;
                }
            }
        }
    }
}
