/*
 * Reads one user's loan and renewal settings through tt.GetProp, with defaults "0", "30" and "30".
 * A parameter below 30000 is a day count. At 30000 or above it is an absolute date stored as an
 * OLE Automation day number, and every derived property branches on that threshold.
 */
using System;

namespace EvvoRix {
    public class CirculationParams {

        public int uid {
            get; set;
        }

        public int idp { get; set; }
        public int RetBookParam { get; set; }
        public int ProlongBookParam { get; set; }

        public CirculationParams(int uid) {
            this.uid = uid;
            idp = tt.ToInt(tt.GetProp("Circulation.IDP", "0", uid), 0);
            RetBookParam = tt.ToInt(tt.GetProp("Circulation.RetBookParam", "30", uid), 0);
            ProlongBookParam = tt.ToInt(tt.GetProp("Circulation.ProlongBookParam", "30", uid), 0);
        }

        /// <summary>
        /// Кол-во дней выдачи на абонемент
        /// </summary>
        public int DaysTo {
            // For a date value, the result is the gap in days from today. With today at OA number
            // 45000 and RetBookParam 45010, it returns 10, and a past date gives a negative count.
            // A plain value such as 14 is returned unchanged.
            get {
                if (RetBookParam >= 30000) {
                    return RetBookParam - (int)DateTime.Today.ToOADate();
                } else {
                    return RetBookParam;
                }
            }
        }

        public DateTime DateTo {
            get {
                // A date value converts directly with FromOADate, and a day count is added to
                // today.
                if (RetBookParam >= 30000) {
                    return DateTime.FromOADate(RetBookParam);
                } else {
                    return DateTime.Today.AddDays(RetBookParam);
                }
            }
        }

        /// <summary>
        /// True when RetBookParam holds a relative day count rather than a fixed date.
        /// </summary>
        public bool bDaysTo {
            get {
                return RetBookParam < 30000;
            }
        }

        /// <summary>
        /// Кол-во дней продления на абонементе
        /// </summary>
        public int DaysProlong {
            get {
                // Same threshold rule as DaysTo, applied to ProlongBookParam.
                if (ProlongBookParam >= 30000) {
                    return ProlongBookParam - (int)DateTime.Today.ToOADate();
                } else {
                    return ProlongBookParam;
                }
            }
        }

        public DateTime DateProlong {
            get {
                if (ProlongBookParam >= 30000) {
                    return DateTime.FromOADate(ProlongBookParam);
                } else {
                    return DateTime.Today.AddDays(ProlongBookParam);
                }
            }
        }

        /// <summary>
        /// True when ProlongBookParam is a day count rather than a fixed date.
        /// </summary>
        public bool bDaysProlong {
            get {
                return ProlongBookParam < 30000;
            }
        }
    }
}
