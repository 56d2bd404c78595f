/*
 * Plain data holders for per-sigla copy counts and for the outcome of an order check. FreeCnt is
 * TotalCnt minus HandCnt, so 5 and 2 give 3, and it turns negative when HandCnt exceeds TotalCnt.
 */
namespace EvvoRix {
    public class ItemsPerSiglas {
        public int ids { get; set; }
        public string Name { get; set; }

        public int TotalCnt { get; set; }

        public int HandCnt { get; set; }
        public int FreeCnt {
            get {
                return TotalCnt - HandCnt;
            }
        }
    }

    public class BookToOrderInfo {
        public string bp;
        public int idp;
        public int docId;
        public int idbs;
        public int totalCount;
        public int handCount;
        public int freeCount;
        public int orderCount;
        public int toOrderCount;
        public int errCode;
        public string errMessage;
    }
}
