namespace ZallaDor.ClonetLib
{
	/// <summary>
	/// Pro práci se znakem '\'.
	/// Neni treba instanciovat.
	/// </summary>
	public class Backslash
	{
		/// <summary>
		/// Kontroluje, jestli posledni znak retezce je '\'.
		/// Pokud ne, pripoji na konec.
		/// Pokud je retezec prazdny nebo null, vraci ho beze zmeny.
		/// </summary>
		/// <param name="instr">vstupni retezec</param>
		/// <returns>retezec plus znak '\' na konci</returns>
		public static string EnsureRight(string instr)
		{
			// null comes back as null and an empty string comes back unchanged, so no backslash is
			// added to an empty path.
			if (instr == null)
				return null;

			string s = instr;

			if (s.Length == 0)
				return s;

			if (s[s.Length - 1] != '\\')
				s += '\\';

			return s;
		}

		/// <summary>
		/// Kontroluje, jestli první znak retezce je '\'.
		/// Pokud ano, odstrani ho.
		/// </summary>
		/// <param name="instr">vstupni retezec</param>
		/// <returns>retezec bez prvniho znaku '\'</returns>
		public static string CutLeft(string instr)
		{
			if (instr == null)
				return null;

			string s = instr;

			if (s.Length == 0)
				return s;

			// Only one leading backslash is removed, so "\\\\a" becomes "\\a".
			if (s[0] == '\\')
				s = s.Remove(0, 1);

			return s;
		}

		/// <summary>
		/// Kontroluje, jestli posledni znak retezce je '\'.
		/// Pokud ano, odstrani ho
		/// </summary>
		/// <param name="instr">vstupni retezec</param>
		/// <returns>retezec bez posledniho znaku '\'</returns>
		public static string CutRight(string instr)
		{
			if (instr == null)
				return null;

			string s = instr;

			if (s.Length == 0)
				return s;

			// Only one trailing backslash is removed. Repeated backslashes keep all but the last.
			if (s[s.Length - 1] == '\\')
				s = s.Remove(s.Length - 1, 1);

			return s;
		}

		/// <summary>
		/// Kontroluje, jestli posledni znak retezce je '\',
		/// jestli prvni znak retezce je '\'.
		/// Pokud ano, odstrani je.
		/// </summary>
		/// <param name="instr">vstupni retezec</param>
		/// <returns>retezec bez znaku '\' na zacatku a na konci</returns>
		public static string CutLeftRight(string instr)
		{
			if (instr == null)
				return null;

			// The right side is cut first. A single "\\" becomes empty after CutRight, so CutLeft
			// then returns it unchanged.
			return CutLeft(CutRight(instr));
		}
	}
}
