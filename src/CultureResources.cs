using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace FCTerm3
{
    /// <summary>
    /// 表示言語の切り替え
    /// </summary>
    public static class CultureResources
    {
        /// <summary>
        /// The cultures the program ships resources for: each has a folder in the program's folder,
        /// where its satellite assembly is looked for.
        /// </summary>
        public static List<CultureInfo> Cultures
        {
            get
            {
                var list = new List<CultureInfo>();
                string satellite = typeof(CultureResources).Assembly.GetName().Name + ".resources.dll";
                foreach (string dir in Directory.GetDirectories(AppDomain.CurrentDomain.BaseDirectory))
                {
                    if (File.Exists(Path.Combine(dir, satellite)))
                    {
                        list.Add(new CultureInfo(Path.GetFileName(dir)));
                    }
                }
                return list;
            }
        }

        /// <summary>
        /// Properties.Resources answers in the given culture from now on.
        /// </summary>
        public static void ChangeCulture(CultureInfo culture)
        {
            Properties.Resources.Culture = culture;
        }
    }
}
