/*
 * Stand-in for the project's hidden-string accessor baa.bkn. It decodes nothing: each member
 * returns a fixed token made from its own call, e.g. "baa.bkn.yj", never the text the real
 * accessor holds. Only the members called in the source are here.
 */
namespace baa
{
    public static class bkn
    {
        public static string aCA() => "baa.bkn.aCA";
        public static string abX() => "baa.bkn.abX";
        public static string abx() => "baa.bkn.abx";
        public static string abY() => "baa.bkn.abY";
        public static string aby() => "baa.bkn.aby";
        public static string abZ() => "baa.bkn.abZ";
        public static string abz() => "baa.bkn.abz";
        public static string avp() => "baa.bkn.avp";
        public static string avQ() => "baa.bkn.avQ";
        public static string avq() => "baa.bkn.avq";
        public static string avR() => "baa.bkn.avR";
        public static string avr() => "baa.bkn.avr";
        public static string avS() => "baa.bkn.avS";
        public static string avs() => "baa.bkn.avs";
        public static string ba() => "baa.bkn.ba";
        public static string JS() => "baa.bkn.JS";
        public static string yj() => "baa.bkn.yj";
    }
}
