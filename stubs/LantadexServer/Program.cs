// Stand-in for the Lantadex API server, which can't be had here. It answers every route that
// LantadexAPI calls (shared/routes.md) from the JSON data file shipped beside it, and keeps
// changes in memory. The AI routes are plain stand-ins: they never call OpenAI.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace LantadexServer
{
    public class Program
    {
        public static void Main(string[] aArgs)
        {
            Build(aArgs).Run();
        }

        /// <summary>
        /// Takes --urls for the address and --data for the data file; the shipped file is the
        /// default.
        /// </summary>
        public static WebApplication Build(string[] aArgs)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(aArgs);
            string dataFile = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "lantadex-data.json");
            Routes routes = new Routes(JObject.Parse(File.ReadAllText(dataFile)));

            WebApplication rs = builder.Build();
            rs.Run(routes.Handle);
            return rs;
        }
    }

    /// <summary>
    /// An error that goes back with its status and a plain-text body.
    /// </summary>
    public class ServerError : Exception
    {
        public int Status { get; set; }

        public ServerError(int aStatus, string aMessage) : base(aMessage)
        {
            Status = aStatus;
        }
    }

    public class Routes
    {
        private JObject _Data;
        private object _Lock = new object();

        public Routes(JObject aData)
        {
            _Data = aData;
        }

        /// <summary>
        /// One handler for every path: the route name, then its segments, with the empty
        /// segments kept and the closing "//" dropped.
        /// </summary>
        public async Task Handle(HttpContext aContext)
        {
            // The raw path, so that an escaped '/' (%2F) stays within its segment
            string path = aContext.Features.Get<IHttpRequestFeature>().RawTarget.Split('?')[0];
            string[] parts = path.Split('/').Select(Uri.UnescapeDataString).ToArray();
            string route = parts[1];
            string[] args = parts.Length > 3 ? parts[2..^2] : new string[0];
            IFormCollection form = aContext.Request.HasFormContentType ? await aContext.Request.ReadFormAsync() : null;

            int status = 200;
            string body;
            lock (_Lock)
            {
                try
                {
                    JObject user = _Data["Users"].Children<JObject>().FirstOrDefault(t => (string)t["User"] == aContext.Request.Headers["user"].ToString() && (string)t["Pass"] == aContext.Request.Headers["pass"].ToString());
                    if (route == "GetUserInfo")
                    {
                        JArray info = user == null ? new JArray() : new JArray(user.DeepClone());
                        (info.FirstOrDefault() as JObject)?.Remove("Pass");
                        body = JsonConvert.SerializeObject(info);
                    }
                    else if (user == null)
                    {
                        throw new ServerError(401, "Wrong user or password");
                    }
                    else
                    {
                        body = JsonConvert.SerializeObject(Answer(route, args, form));
                    }
                }
                catch (ServerError ex)
                {
                    status = ex.Status;
                    // UpdateObject's client reads its errors as a JSON array of text
                    body = route.StartsWith("UpdateObject") && status != 401 ? JsonConvert.SerializeObject(new[] { ex.Message }) : ex.Message;
                }
            }

            aContext.Response.StatusCode = status;
            aContext.Response.ContentType = status == 200 || route.StartsWith("UpdateObject") ? "application/json" : "text/plain";
            await aContext.Response.WriteAsync(body);
        }

        private object Answer(string aRoute, string[] aArgs, IFormCollection aForm)
        {
            switch (aRoute)
            {
                case "ListProjects":
                    return _Data["Projects"].Select(t => (string)t["Name"] + "|" + (string)t["Image"]);
                case "ListObjects":
                case "ListDashboards":
                    JObject rs = new JObject();
                    foreach (JObject item in Project(aArgs[0])["Objects"])
                    {
                        if (aRoute == "ListObjects" || (string)item["Type"] == "Dashboard")
                        {
                            rs[(string)item["Name"]] = item["Type"] + "|" + item["Category"] + "|" + item["Image"] + (aRoute == "ListDashboards" ? "|" + item["ChartType"] : "");
                        }
                    }
                    return new JArray(rs);
                case "GetData":
                case "ExecuteAction":
                    return Filter(Rows(Item(aArgs[0], aArgs[1])), aArgs[2]);
                case "GetDashboardData":
                    return Rows(Item(aArgs[0], aArgs[1]));
                case "GetObjectDef":
                    return Definition(Item(aArgs[0], aArgs[1]));
                case "GetParamWithData":
                    return new JArray(Item(aArgs[0], aArgs[1])["Params"] ?? new JObject());
                case "GetActions":
                    return ((JArray)Item(aArgs[0], aArgs[1])["Actions"] ?? new JArray()).Select(t => new JObject(((JObject)t).Properties().Where(p => p.Name != "Params" && p.Name != "Result")));
                case "UpdateObject":
                case "UpdateObjectEx":
                    Update(Item(aArgs[0], aArgs[1]), JArray.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(aForm["prompt"]))));
                    return new[] { "SUCCESS" };
                case "GetReport":
                    return new[] { Report(Item(aArgs[0], aArgs[1]), aArgs[2], aArgs[3]) };
                case "GetFunctionParams":
                    return ParamNames(Function(aArgs[0], aArgs[1]));
                case "ExecuteFunction":
                    return new[] { Execute(aArgs[0], Function(aArgs[0], aArgs[1]), new JObject(), aArgs[2]) };
                case "GetCustomButtonParams":
                    return ParamNames(Button(aArgs[0], aArgs[1], aArgs[2]));
                case "ExecuteCustomButton":
                    // The row's Base64 may hold '/', so its segment is all between the fixed ones
                    JObject row = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(string.Join("/", aArgs[2..^2]))));
                    return new[] { Execute(aArgs[0], Button(aArgs[0], aArgs[1], aArgs[^2]), row, aArgs[^1]) };
                case "GetAiReport":
                case "GetAiReportAsHtml":
                case "GetAiReportAsXls":
                    return new[] { AiReport(aRoute, aArgs[0], aArgs[1], aArgs[^1]) };
                case "CallOpenAi":
                    return new[] { Base64(AiText(aArgs[1], () => aArgs[2] + " answer to: " + aArgs[0])) };
                case "GetAudioScript":
                    return new[] { Base64(AiText(aArgs[0], () => "Transcript of " + AiFile(aForm).Length + " bytes of audio")) };
                case "GetImageAsJson":
                    Project(aArgs[0]);
                    return new[] { Base64(AiText(aArgs[2], () => AiJson(aForm, aArgs[1]))) };
                case "GetPdfAsJson":
                    // Success comes back Base64, errors as plain text
                    Project(aArgs[0]);
                    string text = AiText(aArgs[^1], () => AiJson(aForm, Encoding.UTF8.GetString(Convert.FromBase64String(string.Join("/", aArgs[1..^1])))));
                    return new[] { text.StartsWith("ERROR:") ? text : Base64(text) };
            }
            throw new ServerError(404, "Unknown route: " + aRoute);
        }

        private static string Base64(string aText)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(aText));
        }

        private JObject Project(string aProjectName)
        {
            return (JObject)_Data["Projects"].FirstOrDefault(t => (string)t["Name"] == aProjectName) ?? throw new ServerError(404, "Unknown project: " + aProjectName);
        }

        private JObject Item(string aProjectName, string aObjectName)
        {
            return (JObject)Project(aProjectName)["Objects"].FirstOrDefault(t => (string)t["Name"] == aObjectName) ?? throw new ServerError(404, "Unknown object: " + aObjectName);
        }

        private static JArray Rows(JObject aItem)
        {
            return (JArray)aItem["Rows"] ?? throw new ServerError(404, "No rows in: " + aItem["Name"]);
        }

        private static JObject Definition(JObject aItem)
        {
            return (JObject)aItem["Definition"] ?? throw new ServerError(404, "No definition for: " + aItem["Name"]);
        }

        private JObject Function(string aProjectName, string aFunctionName)
        {
            JObject rs = Project(aProjectName)["Objects"].Children<JObject>().FirstOrDefault(t => (string)t["Name"] == aFunctionName && (string)t["Type"] == "Function");
            return rs ?? throw new ServerError(404, "Unknown function: " + aFunctionName);
        }

        private JObject Button(string aProjectName, string aObjectName, string aButtonName)
        {
            JToken actions = Item(aProjectName, aObjectName)["Actions"] ?? new JArray();
            JObject rs = actions.Children<JObject>().FirstOrDefault(t => (string)t["Caption"] == aButtonName && (string)t["ForeignTable"] == "CB");
            return rs ?? throw new ServerError(404, "Unknown button: " + aButtonName);
        }

        private static IEnumerable<string> ParamNames(JObject aItem)
        {
            return ((JObject)aItem["Params"] ?? new JObject()).Properties().Select(t => t.Name);
        }

        /// <summary>
        /// "Name=Value" pairs joined by ','; empty pairs are skipped.
        /// </summary>
        private static Dictionary<string, string> Pairs(string aParams)
        {
            Dictionary<string, string> rs = new Dictionary<string, string>();
            foreach (string pair in aParams.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] nameValue = pair.Split('=', 2);
                rs[nameValue[0]] = nameValue.Length > 1 ? nameValue[1] : "";
            }
            return rs;
        }

        /// <summary>
        /// A cell as text without its marker: the value of a REF, the date of a DT, the Base64
        /// of a BLOB, true/false for a bool.
        /// </summary>
        private static string CellText(JToken aCell)
        {
            string rs = aCell is JValue value ? value.ToString(CultureInfo.InvariantCulture) : aCell?.ToString() ?? "";
            if (aCell?.Type == JTokenType.Boolean)
            {
                rs = rs.ToLower();
            }
            if (rs.StartsWith("REF:"))
            {
                rs = rs.Substring(rs.LastIndexOf(':') + 1);
            }
            else if (rs.StartsWith("DT:") || rs.StartsWith("BLOB:"))
            {
                rs = rs.Substring(rs.IndexOf(':') + 1).Trim();
            }
            return rs;
        }

        private static JArray Filter(JArray aRows, string aParams)
        {
            Dictionary<string, string> pairs = Pairs(aParams);
            return new JArray(aRows.Where(r => pairs.All(p => string.Equals(CellText(r[p.Key]), p.Value, StringComparison.OrdinalIgnoreCase))));
        }

        /// <summary>
        /// A text sent by UpdateObject turned back into the cell that the definition's sample
        /// value asks for, so that GetData gives the same types again.
        /// </summary>
        private static JToken Cell(string aSample, string aText)
        {
            long number;
            decimal amount;
            if (aSample == "true" || aSample == "false")
            {
                return new JValue(aText.ToLower() == "true");
            }
            if (aSample.StartsWith("REF:"))
            {
                // The client sends a reference's value alone; "DT: " and "BLOB: " come marked
                return aSample + ":" + aText;
            }
            if (aSample == "0" && long.TryParse(aText, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                return new JValue(number);
            }
            if (aSample == "0.00" && decimal.TryParse(aText, NumberStyles.Number, CultureInfo.InvariantCulture, out amount))
            {
                return new JValue(amount);
            }
            return aText;
        }

        /// <summary>
        /// Upserts each given row by the definition's first column. Every column is checked
        /// before anything is changed.
        /// </summary>
        private static void Update(JObject aItem, JArray aItems)
        {
            JObject definition = Definition(aItem);
            JArray rows = Rows(aItem);
            string key = definition.Properties().First().Name;

            foreach (JProperty column in aItems.Children<JObject>().SelectMany(t => t.Properties()))
            {
                if (definition[column.Name] == null)
                {
                    throw new ServerError(400, "Unknown column: " + column.Name);
                }
            }

            foreach (JObject item in aItems)
            {
                JObject row = rows.Children<JObject>().FirstOrDefault(r => CellText(r[key]) == CellText(item[key]));
                JObject newRow = new JObject();
                foreach (JProperty column in definition.Properties())
                {
                    JToken given = item[column.Name];
                    newRow[column.Name] = given != null || row == null ? Cell((string)column.Value, given == null ? "" : (string)given) : row[column.Name];
                }

                if (row != null)
                {
                    row.Replace(newRow);
                }
                else
                {
                    rows.Add(newRow);
                }
            }
        }

        /// <summary>
        /// The rows as lines of text cells, the column names first.
        /// </summary>
        private static List<string[]> Lines(JArray aRows)
        {
            List<string[]> rs = new List<string[]>();
            if (aRows.Count > 0)
            {
                rs.Add(((JObject)aRows[0]).Properties().Select(t => t.Name).ToArray());
            }
            rs.AddRange(aRows.Children<JObject>().Select(r => r.Properties().Select(t => CellText(t.Value)).ToArray()));
            return rs;
        }

        private static string Html(JArray aRows)
        {
            StringBuilder rs = new StringBuilder("<table>");
            foreach (string[] line in Lines(aRows))
            {
                rs.Append("<tr>" + string.Concat(line.Select(t => "<td>" + WebUtility.HtmlEncode(t) + "</td>")) + "</tr>");
            }
            return rs.Append("</table>").ToString();
        }

        private static string Tabbed(JArray aRows)
        {
            return string.Concat(Lines(aRows).Select(t => string.Join("\t", t) + "\n"));
        }

        /// <summary>
        /// A one-page PDF that lists the rows, a line each: a plain stand-in for the report
        /// renderer.
        /// </summary>
        private static byte[] Pdf(string aTitle, JArray aRows)
        {
            StringBuilder text = new StringBuilder("BT /F1 11 Tf 40 800 Td 16 TL");
            foreach (string line in new[] { aTitle }.Concat(Lines(aRows).Select(t => string.Join("  ", t))))
            {
                text.Append(" (" + line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj T*");
            }
            text.Append(" ET");

            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                "<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream",
            };
            StringBuilder rs = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(rs.Length);
                rs.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            int xref = rs.Length;
            rs.Append("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
            foreach (int offset in offsets)
            {
                rs.Append(offset.ToString("D10") + " 00000 n \n");
            }
            rs.Append("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return Encoding.Latin1.GetBytes(rs.ToString());
        }

        /// <summary>
        /// Report types as LantadexReportType's ints: 0 Html, 1 Images, 2 Pdf.
        /// </summary>
        private static string Report(JObject aItem, string aType, string aParams)
        {
            switch (aType)
            {
                case "0":
                    return Base64(Html(Filter(Rows(aItem), aParams)));
                case "1":
                    return (string)aItem["Image"];
                case "2":
                    return Convert.ToBase64String(Pdf((string)aItem["Name"], Filter(Rows(aItem), aParams)));
            }
            throw new ServerError(400, "Unknown report type: " + aType);
        }

        /// <summary>
        /// The template with each {Field} of the row and {Param} of the pairs filled in;
        /// "DATA:Object" gives that object's rows filtered by the pairs, as Base64 JSON.
        /// </summary>
        private string Execute(string aProjectName, JObject aItem, JObject aRow, string aParams)
        {
            string rs = (string)aItem["Result"];
            if (rs.StartsWith("DATA:"))
            {
                return "DATA:" + Base64(Filter(Rows(Item(aProjectName, rs.Substring(5))), aParams).ToString(Formatting.None));
            }
            foreach (KeyValuePair<string, string> field in aRow.Properties().ToDictionary(t => t.Name, t => CellText(t.Value)).Concat(Pairs(aParams)))
            {
                rs = rs.Replace("{" + field.Key + "}", field.Value);
            }
            return rs;
        }

        /// <summary>
        /// Stand-in for an OpenAI answer: "ERROR: ..." without a key, else the made text.
        /// </summary>
        private static string AiText(string aKey, Func<string> aAnswer)
        {
            try
            {
                return aKey == "" ? throw new ServerError(400, "ERROR: no OpenAI key") : aAnswer();
            }
            catch (ServerError ex)
            {
                return ex.Message;
            }
        }

        private static byte[] AiFile(IFormCollection aForm)
        {
            IFormFile file = aForm?.Files["file"];
            if (file == null || file.Length == 0)
            {
                throw new ServerError(400, "ERROR: empty file");
            }
            using (MemoryStream rs = new MemoryStream())
            {
                file.CopyTo(rs);
                return rs.ToArray();
            }
        }

        /// <summary>
        /// A JSON object with one empty key per comma-separated template field.
        /// </summary>
        private static string AiJson(IFormCollection aForm, string aTemplate)
        {
            AiFile(aForm);
            return new JObject(aTemplate.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(t => new JProperty(t.Trim(), ""))).ToString(Formatting.None);
        }

        /// <summary>
        /// Stand-in for an AI report: the rows of the project's object that the prompt names, as
        /// a PDF, an HTML table or tab-separated text. Errors are plain text, not Base64.
        /// </summary>
        private string AiReport(string aRoute, string aProjectName, string aKey, string aPrompt)
        {
            JObject item = Project(aProjectName)["Objects"].Children<JObject>().FirstOrDefault(t => t["Rows"] != null && aPrompt.Contains((string)t["Name"], StringComparison.OrdinalIgnoreCase));
            return AiText(aKey, () =>
            {
                if (item == null)
                {
                    throw new ServerError(400, "ERROR: the prompt names no object of " + aProjectName);
                }
                if (aRoute == "GetAiReport")
                {
                    return Convert.ToBase64String(Pdf(aPrompt, Rows(item)));
                }
                return Base64(aRoute == "GetAiReportAsHtml" ? Html(Rows(item)) : Tabbed(Rows(item)));
            });
        }
    }
}
