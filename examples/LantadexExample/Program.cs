/*
 * Each call feeds the next: the first project's name picks the project for ListObjects, and the
 * first DataEntry object in that list names the object for GetData. The resulting DataTable is
 * printed with its column names first.
 */
using JalneTia;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace LantadexExample
{
    // Lists the projects, the objects of the first project and the rows of its first DataEntry
    // object. Arguments: base URL, user, password.
    public class Program
    {
        public static void Main(string[] aArgs)
        {
            // Needs all three arguments; with fewer, indexing aArgs throws
            // IndexOutOfRangeException.
            LantadexAPI api = new LantadexAPI(aArgs[0], aArgs[1], aArgs[2]);

            List<LantadexProject> projects = api.ListProjects();
            foreach (LantadexProject project in projects)
            {
                // For a project without an image, the ?. operators give null, which concatenates
                // as empty, so the line reads "(image x)".
                Console.WriteLine("Project " + project.Name + " (image " + project.Image?.Width + "x" + project.Image?.Height + ")");
            }

            // An empty project list makes projects[0] throw ArgumentOutOfRangeException.
            List<LantadexObject> objects = api.ListObjects(projects[0].Name);
            foreach (LantadexObject item in objects)
            {
                Console.WriteLine("  " + item.ObjectType + " " + item.Name + " [" + item.Category + "]");
            }

            // First throws InvalidOperationException when no object is a DataEntry.
            LantadexObject dataEntry = objects.First(t => t.ObjectType == LantadexObjectType.DataEntry);
            DataTable rows = api.GetData(projects[0].Name, dataEntry.Name, "");
            Console.WriteLine("Rows of " + dataEntry.Name + ": " + string.Join(" | ", rows.Columns.Cast<DataColumn>().Select(t => t.ColumnName)));
            foreach (DataRow row in rows.Rows)
            {
                // A 6-byte blob prints as "6 bytes" and 2024-01-05 prints as "2024-01-05". A
                // DBNull cell prints as empty, since DBNull.ToString gives "".
                Console.WriteLine("  " + string.Join(" | ", row.ItemArray.Select(t => t is byte[] bytes ? bytes.Length + " bytes" : t is DateTime date ? date.ToString("yyyy-MM-dd") : t.ToString())));
            }
        }
    }
}
