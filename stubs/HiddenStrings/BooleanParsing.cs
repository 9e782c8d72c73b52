/*
 * Stand-in for the project's hidden-string accessor VeldaLin.Localization.BooleanParsing. It decodes
 * nothing: each member returns a fixed token made from its own call, e.g. "BooleanParsing.abu",
 * never the text the real accessor holds. Only the members called in the source are here.
 */
namespace VeldaLin.Localization
{
    public static class BooleanParsing
    {
        public static string abu() => "BooleanParsing.abu";
        public static string abV() => "BooleanParsing.abV";
        public static string abv() => "BooleanParsing.abv";
        public static string abW() => "BooleanParsing.abW";
        public static string abw() => "BooleanParsing.abw";
        public static string l() => "BooleanParsing.l";
        public static string M() => "BooleanParsing.M";
        public static string m() => "BooleanParsing.m";
        public static string N() => "BooleanParsing.N";
        public static string n() => "BooleanParsing.n";
        public static string p() => "BooleanParsing.p";
        public static string Q() => "BooleanParsing.Q";
        public static string S() => "BooleanParsing.S";
    }
}
