/*
 * PIT form kinds with fixed numeric codes from 1020 to 1033; no member uses 1030.
 */
namespace WelteTix.Enums
{
    public enum PitFormType
    {
        PIT36 = 1020,
        PIT36L = 1021,
        PIT37 = 1022,
        PITOP = 1023,
        PIT4R = 1024,
        PIT19A = 1025,
        PIT28 = 1026,
        PIT39 = 1027,
        PIT8AR = 1028,
        PIT38 = 1029,
        PITDZ = 1031,
        PITCSR = 1032,
        PITRB = 1033
    }
}
