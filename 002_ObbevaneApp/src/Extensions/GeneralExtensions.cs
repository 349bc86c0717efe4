namespace Obbevan.eApp.Extensions
{
	public static class GeneralExtensions
	{
        /// <summary>
        /// Splits at the last occurrence, and the second part keeps the character: "a.b.c" with '.'
        /// gives ["a.b", ".c"]. A missing character makes Substring throw.
        /// </summary>
        public static string[] LastInstanceSplit(this string str, char chr)
        {
            var idx = str.LastIndexOf(chr);
            return new[]
            {
                str.Substring(0, idx),
                str.Substring(idx, str.Length - idx)
            };
        }

		/// <summary>
		/// Removes ordinary and non-breaking spaces only; tabs and newlines stay.
		/// </summary>
		public static string IgnoreWhiteSpace(this string str)
		{
			return str.Replace(" ", "")
			.Replace("\u00A0", "");
}
	}
}
