/*
 * Orders command files, passed as objects whose ToString is a path, by the integer on each file's
 * first line, ignoring one trailing "&". A missing, empty, unreadable or non-numeric file compares
 * equal to any other file.
 */
using System;
using System.ServiceProcess;
using System.IO;

using SC.Common;

using System.Collections;
using ApiClients.SCClientServiceApi.SCClientServiceProxy;


namespace DALRITRO.Client.SCComm
{
	public class CommandFileComparer : IComparer
	{
		#region IComparer Members

		int IComparer.Compare(object o1, object o2)
		{
			try
			{
				string name1 = o1.ToString();
				if (!File.Exists(name1))
				{
					return 0;
				}

				string[] lines1 = File.ReadAllLines(name1);
				if (null == lines1 || 0 == lines1.Length)
				{
					return 0;
				}

				string name2 = o2.ToString();
				if (!File.Exists(name2))
				{
					return 0;
				}

				string[] lines2 = System.IO.File.ReadAllLines(name2);
				if (null == lines2 || 0 == lines2.Length)
				{
					return 0;
				}

				// A first line of "12&" becomes "12" and parses as 12, so it sorts level with a
				// plain "12".
				if (lines1[0].EndsWith("&"))
				{
					lines1[0] = lines1[0].Substring(0, lines1[0].Length - 1);
				}

				int i1;
				if (!Int32.TryParse(lines1[0], out i1))
				{
					return 0;
				}

				if (lines2[0].EndsWith("&"))
				{
					lines2[0] = lines2[0].Substring(0, lines2[0].Length - 1);
				}

				int i2;
				if (!Int32.TryParse(lines2[0], out i2))
				{
					return 0;
				}

				return i1.CompareTo(i2);
			}
			catch
			{
				return 0;
			}
		}

		#endregion
	}
}
