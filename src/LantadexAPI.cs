/*
 * Wraps a path-style HTTP API: each request method appends slash-separated segments to _BaseURL,
 * sends a blocking GET or POST through a new HttpClient carrying the stored username and password
 * headers, and turns the JSON reply into tables, typed objects, images or strings. Table readers
 * take column names from the first row and convert cells tagged "BLOB:", "DT:" or "REF:" into
 * byte[], DateTime or reference text. The typed readers first build such a DataTable, then copy
 * each row into instances by matching column names to property names. The AsObjects readers take
 * their target type from GetObjectDef, which emits a runtime type from the server's field
 * definition. Update methods flatten an object or DataRow into a tagged string map, encode it and
 * post it, and the AI methods call GetUserInfo first and throw when the needed permission flag is
 * false.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Drawing;
using System.Data;
using System.Reflection.Emit;
using System.Reflection;
using System.Linq;
using System.Collections;

namespace JalneTia
{
    /// <summary>
    /// Holds only the four values given to the constructor and keeps no state between calls, so
    /// methods can be called in any order. The GetChildData overloads take a LantadexAction such as
    /// those returned by GetActions.
    /// </summary>
    public class LantadexAPI
    {        
        /// <summary>
        /// Sent with _Password as the "user" and "pass" request headers on every call, including
        /// the extra GetUserInfo request made by the AI methods.
        /// </summary>
        private string _Username;
        private string _Password;
        /// <summary>
        /// Used as a raw URL segment only by GetAiReport, GetAiReportAsHtml and GetAiReportAsXls.
        /// GetAudioScript, GetImageAsJson, GetPdfAsJson and CallOpenAi send their own aOpenAiKey
        /// argument instead.
        /// </summary>
        private string _OpenAiKey;
        /// <summary>
        /// Every URL is this value followed by "/" and an action name, so a value that already ends
        /// in '/' produces a double slash before the action.
        /// </summary>
        private string _BaseURL;

        /// <summary>
        /// Adds both headers to DefaultRequestHeaders, which the client reads when it sends, so
        /// this must run before GetAsync or PostAsync. Each method calls it once on a client it has
        /// just created, so the values are never added twice to the same client.
        /// </summary>
        private void Authenticate(HttpClient aClient)
        {
            //Set authentication header: username and password
            aClient.DefaultRequestHeaders.Add("user", _Username);
            aClient.DefaultRequestHeaders.Add("pass", _Password);
        }

        /// <summary>
        /// Wraps the decoded bytes in a MemoryStream positioned at 0. Text that is not valid Base64
        /// makes Convert throw, the catch swallows it and the method returns null, which GetReport
        /// adds to its list as is for Pdf reports.
        /// </summary>
        private MemoryStream StreamFromBase64(string base64String)
        {
            MemoryStream stream = null;
            try
            {
                // convert the base64 string into a byte array
                byte[] bytes = Convert.FromBase64String(base64String);

                // create a memory stream over the byte array
                stream = new MemoryStream(bytes);
            }
            catch (Exception ex)
            {
            }
            
            return stream;
        }        
    
        /// <summary>
        /// Unlike the other Base64 helpers, bad input is not caught here: the FormatException
        /// reaches GetReport's catch, which replaces it with an exception carrying the whole
        /// response body.
        /// </summary>
        private string StringFromBase64(string base64String)
        {
            // Décoder la chaîne de caractères encodée en base64 en tableau d'octets
            byte[] decodedBytes = Convert.FromBase64String(base64String);

            // Convertir le tableau d'octets décodé en chaîne de caractères en utilisant l'encodage UTF-8
            return Encoding.UTF8.GetString(decodedBytes);
        }

        /// <summary>
        /// Returns null both when the text is not Base64 and when the bytes are not an image GDI+
        /// can read, since the catch covers both. ListProjects, ListObjects, ListDashboards and
        /// GetActions store that null in Image.
        /// </summary>
        private Bitmap BitmapFromBase64(string base64String)
        {
            //Convert Base64 to Bitmap
            Bitmap bitmap = null;
            try
            { 
                // convert the base64 string into a byte array
                byte[] imageBytes = Convert.FromBase64String(base64String);

                // create a memory stream over the byte array; GDI+ reads from it for as long as
                // the bitmap lives, so it is left open
                MemoryStream ms = new MemoryStream(imageBytes);

                // create a bitmap image from the memory stream
                bitmap = new Bitmap(ms);
            }
            catch (Exception ex) 
            { 
            }

            return bitmap;
        }
    
        private Bitmap ResizeImage(Bitmap bitmap)
        {
            return bitmap;
        }

        /// <summary>
        /// The server must answer with a JSON array holding exactly one user object. Any other
        /// count returns a default LantadexUserInfo, and every Ai* permission check then sees that
        /// object's defaults. The credential arguments are not read; the stored fields are sent by
        /// Authenticate.
        /// </summary>
        private LantadexUserInfo GetUserInfo(string aUsername, string aPassword)
        {
            LantadexUserInfo rs = new LantadexUserInfo();

            // A new client per call: the headers Authenticate adds live only on this instance and
            // are discarded with it when the using block ends. Every request method in this class
            // follows the same pattern.
            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                // Call the api                
                string url = _BaseURL + "/GetUserInfo"; 
                // The task is not awaited; reading Result below blocks the calling thread until
                // the response arrives. A connection failure surfaces there as an
                // AggregateException, outside the try block, so it is not wrapped with the
                // response text.
                var response = client.GetAsync(url);

                // The status code is never read: an error response is parsed like any other body,
                // and only a body that does not fit the expected JSON shape reaches the catch.
                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        try
                        {
                            // A body that is valid JSON but not an array, or not JSON at all,
                            // makes this throw, and the catch turns it into an exception whose
                            // message is the body text.
                            JArray jArray = JsonConvert.DeserializeObject<JArray>(output);

                            if (jArray.Count == 1)
                            {
                                // The single element is written back to text and deserialized
                                // again, so matching follows Json.NET's defaults: property names
                                // compare case-insensitively and unknown properties are ignored.
                                rs = JsonConvert.DeserializeObject<LantadexUserInfo>(jArray[0].ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                            // The original exception and its stack are dropped; only the body text
                            // survives as the message. Every request method here uses this same
                            // rethrow, so a caller sees the server's raw reply rather than the
                            // parsing error.
                            throw new Exception(output);
                        }

                    }
                }
            }

            return rs;
        }

        
        /// <summary>
        /// Only stores the values; no request is made, so a wrong URL or bad credentials show up on
        /// the first call.
        /// </summary>
        public LantadexAPI(string aURL, string aUsername, string aPassword, string aOpenAiKey = "")
        {
            _BaseURL = aURL;
            _Username = aUsername;
            _Password = aPassword;
            _OpenAiKey = aOpenAiKey;
        }

        /// <summary>
        /// Expects a JSON array of strings, each "Name|&lt;base64 image&gt;"; splitting on '|'
        /// gives the name at index 0 and the image at index 1.
        /// </summary>
        public List<LantadexProject> ListProjects()
        {
            List<LantadexProject> rs = new List<LantadexProject>();

            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                // Call the api                
                string url = _BaseURL + "/ListProjects/" + "/"; // Name, Chart Img
                var response = client.GetAsync(url);

                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        try
                        {                            
                            // A reply holding objects instead of strings cannot become string[],
                            // so it throws and the caller gets the raw body.
                            string[] jArray = JsonConvert.DeserializeObject<string[]>(output);

                            foreach (string jArrayValue in jArray)
                            {
                                LantadexProject item = new LantadexProject();
                                // An entry without '|' splits into a single element, so the [1] on
                                // the next line throws IndexOutOfRangeException and the whole list
                                // is lost, reported with the raw body.
                                item.Name = jArrayValue.Split('|')[0];
                                
                                // Only the part between the first and second '|' is decoded; an
                                // undecodable image leaves Image null while the project is still
                                // added.
                                item.Image = BitmapFromBase64(jArrayValue.Split('|')[1]); // Converts Base64 to Bitmap

                                rs.Add(item);
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(output);
                        }
                    }
                }
            }

            return rs;
        }
                
        /// <summary>
        /// Expects an array of objects whose properties map an object name to
        /// "Type|Category|&lt;base64 image&gt;"; each property with a non-empty value becomes one
        /// LantadexObject.
        /// </summary>
        public List<LantadexObject> ListObjects(string aProjectName)
        {
            List<LantadexObject> rs = new List<LantadexObject>();

            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                // Call the api                
                string url = _BaseURL + "/ListObjects/" + aProjectName + "/" + "/"; // Name, Chart Img
                var response = client.GetAsync(url);

                string val = "";
                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        try
                        {
                            // An empty array gives an empty list here, because nothing indexes
                            // element 0.
                            JArray jArray = JsonConvert.DeserializeObject<JArray>(output);
                                                                                    
                            foreach (var jObj in jArray)
                            {
                                // Enumerating a JObject yields its JProperty children in document
                                // order, so i walks the properties of this element; Count() and
                                // ElementAt(i) enumerate them afresh on each pass.
                                IEnumerable<JToken> jObjIt = jObj;

                                for (int i = 0; i < jObjIt.Count(); i++)
                                {
                                    JToken item = jObjIt.ElementAt(i);

                                    LantadexObject dp = new LantadexObject();
                                    // Path is the property's path from the array root, such as
                                    // "[0].Orders", or "[0]['Order Lines']" for a name that needs
                                    // brackets; the three replaces strip that wrapper and leave
                                    // "Orders" or "Order Lines".
                                    dp.Name = item.Path.Replace("[0].", "").Replace("[0]['", "").Replace("']", "");                                    
                                    
                                    // item.First is the property's value token. Value<string>()
                                    // gives null for a JSON null and "" for an empty string; both
                                    // are skipped and produce no entry.
                                    val = item.First != null ? item.First.Value<string>() : "";
                                    if (!string.IsNullOrEmpty(val))
                                    {                                       
                                        // Only the four names listed set ObjectType; any other
                                        // first part leaves ObjectType as the new LantadexObject
                                        // had it, and the object is still added.
                                        switch (val.Split('|')[0])
                                        {                                                                                        
                                            case "DataEntry":
                                                dp.ObjectType = LantadexObjectType.DataEntry;
                                                break;                                            
                                            case "Report":
                                                dp.ObjectType = LantadexObjectType.Report;                                                
                                                break;
                                            case "Function":
                                                dp.ObjectType = LantadexObjectType.Function;
                                                break;                                            
                                            case "Dashboard":
                                                dp.ObjectType = LantadexObjectType.Dashboard;
                                                break;
                                        }

                                        // A value with fewer than three '|' parts throws:
                                        // "Report|Sales" passes here but fails on [2] below,
                                        // aborting the whole listing with the raw body as message.
                                        dp.Category = val.Split('|')[1]; 
                                        
                                        dp.Image = BitmapFromBase64(val.Split('|')[2]);

                                        rs.Add(dp);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(output);
                        }
                    }
                }
            }

            return rs;
        }
    
        /// <summary>
        /// Same reply shape as ListObjects, except that each value carries a fourth '|' part naming
        /// the chart type.
        /// </summary>
        public List<LantadexDashboardObject> ListDashboards(string aProjectName)
        {
            List<LantadexDashboardObject> rs = new List<LantadexDashboardObject>();

            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                // Call the api                
                string url = _BaseURL + "/ListDashboards/" + aProjectName + "/" + "/"; // Name, Category, Image, ChartType
                var response = client.GetAsync(url);

                string val = "";
                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        try
                        {
                            JArray jArray = JsonConvert.DeserializeObject<JArray>(output);

                            foreach (var jObj in jArray)
                            {
                                IEnumerable<JToken> jObjIt = jObj;

                                for (int i = 0; i < jObjIt.Count(); i++)
                                {
                                    JToken item = jObjIt.ElementAt(i);

                                    LantadexDashboardObject dp = new LantadexDashboardObject();
                                    dp.Name = item.Path.Replace("[0].", "").Replace("[0]['", "").Replace("']", "");                                                                       

                                    val = item.First != null ? item.First.Value<string>() : "";
                                    if (!string.IsNullOrEmpty(val))
                                    {                                        
                                        // Parts 0 to 2 are read exactly as in ListObjects.
                                        switch (val.Split('|')[0])
                                        {                                            
                                            case "DataEntry":
                                                dp.ObjectType = LantadexObjectType.DataEntry;
                                                break;                                            
                                            case "Report":
                                                dp.ObjectType = LantadexObjectType.Report;                                                                                                
                                                break;
                                            case "Function":
                                                dp.ObjectType = LantadexObjectType.Function;
                                                break;                                            
                                            case "Dashboard":
                                                dp.ObjectType = LantadexObjectType.Dashboard;
                                                break;
                                        }
                                        
                                        dp.Category = val.Split('|')[1];

                                        dp.Image = BitmapFromBase64(val.Split('|')[2]);

                                        // The fourth part is required: "Report|Sales|<base64>"
                                        // without a trailing '|' throws here.
                                        // "Dashboard|Sales|<base64>|" has an empty fourth part and
                                        // gives None; any unlisted name leaves ChartType as it
                                        // was.
                                        switch (val.Split('|')[3])
                                        {
                                            case "":
                                                dp.ChartType = LantadexChartType.None;
                                                break;
                                            case "Bar":
                                                dp.ChartType = LantadexChartType.Bar;
                                                break;
                                            case "Pie":
                                                dp.ChartType = LantadexChartType.Pie;
                                                break;
                                            case "Line":
                                                dp.ChartType = LantadexChartType.Line;
                                                break;
                                        }

                                        // Null or empty values add nothing, so the result can be
                                        // shorter than the number of properties in the reply.
                                        rs.Add(dp);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(output);
                        }
                    }
                }
            }

            return rs;
        }

       
        /// <summary>
        /// Turns a JSON array of flat row objects into a DataTable. Columns come from the first
        /// row's property names, all start as string, and row 0 may retype them to byte[], DateTime
        /// or bool.
        /// </summary>
        public DataTable GetData(string aProjectName, string aObjectName, string aParams)
        {
            //Returns a DataSet with table data
            DataTable rs = new DataTable();

            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                // Call the api 
                string url = _BaseURL + "/GetData/" + aProjectName + "/" + aObjectName + "/" + aParams+"/" + "/";                
                object val = "";
                string sval = "";
                var response = client.GetAsync(url);                
                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();
                        JArray jArray = null;

                        try
                        {                                                        
                            jArray = JsonConvert.DeserializeObject<JArray>(output);
                            // An empty array makes [0] throw, so a query with no rows fails with
                            // "[]" as the message instead of returning an empty table.
                            IEnumerable<JToken> jObjHeader = jArray[0];

                            //Header
                            for (int i = 0; i < jObjHeader.Count(); i++)
                            {
                                JToken item = jObjHeader.ElementAt(i);
                                // For a plain property of the first row Path is "[0].Name", which
                                // gives the column name "Name".
                                rs.Columns.Add(item.Path.Replace("[0].", ""));
                            }

                            // One buffer reused for every row; it is cleared at the start of each
                            // row and copied by ToArray when the row is added, so rows never share
                            // storage.
                            List<object> vals = new List<object>();

                            //Rows
                            foreach (var jObj in jArray)
                            {
                                vals.Clear();

                                IEnumerable<JToken> jObjRow = jObj;

                                // Cells go to columns by position i, not by name, so every row
                                // must list its properties in the first row's order. A row with
                                // more values than there are columns makes Rows.Add throw; a
                                // shorter row leaves its last columns DBNull.
                                for (int i = 0; i < jObjRow.Count(); i++)
                                {
                                    JToken item = jObjRow.ElementAt(i);

                                    // A JSON null comes back as a null object. It still goes into
                                    // vals, where Rows.Add stores it as DBNull, so later values
                                    // keep their columns.
                                    val = item.First != null ? item.First.ToObject<object>() : "";
                                    if (val != null)
                                    {
                                        // sval drives the prefix tests, while val keeps the
                                        // primitive ToObject produced, such as a long for 42 or a
                                        // bool for true, and is what gets stored unless a branch
                                        // replaces it. A JSON true has the text "True", which is
                                        // why the Boolean test below compares capitalized words.
                                        sval = val.ToString();

                                        #region convert BLOB, DATE and REF types to object using DataSet Namespace property                                            

                                        #region BLOB (Should be Base64 encoded)
                                        // Prefix rules for typed cells: "BLOB: <base64>" becomes
                                        // byte[], "DT: <date text>" becomes DateTime, and
                                        // "REF:Table:Id:Display:<value>" keeps only the last part.
                                        // The literal strings True and False in row 0 turn the
                                        // column into bool.
                                        if (sval.StartsWith("BLOB:"))
                                        {
                                            // Splitting on the whole marker and taking index 1:
                                            // "BLOB: abc" gives " abc", trimmed to "abc".
                                            val = sval.Split("BLOB:")[1].Trim();                                            
                                            val = val.ToString().FromBase64ToBytes();
                                            // A DataColumn's type can only change while the table
                                            // holds no rows, so only row 0 sets it; the row is
                                            // added only after all its cells are read. A column
                                            // that row 0 left as text keeps the cell's text.
                                            if (rs.Columns[i].DataType == typeof(string) && rs.Rows.Count == 0) rs.Columns[i].DataType = typeof(byte[]);
                                            if (rs.Columns[i].DataType == typeof(string)) val = sval;
                                        }
                                        #endregion

                                        #region DT (Date)
                                        else if (sval.StartsWith("DT:"))
                                        {
                                            DateTime dt;
                                            // The TryParse result is not checked, so text that
                                            // does not parse stores DateTime.MinValue. Parsing
                                            // uses the current culture, so the day and month order
                                            // of a value like "03/04" depends on the machine.
                                            DateTime.TryParse(sval.Split("DT:")[1].Trim(), out dt);
                                            val = dt;                                                                                        
                                            if (rs.Columns[i].DataType == typeof(string) && rs.Rows.Count == 0) rs.Columns[i].DataType = typeof(DateTime);
                                            if (rs.Columns[i].DataType == typeof(string)) val = sval;
                                        }
                                        #endregion

                                        #region REF (Reference to a Relation)
                                        else if (sval.StartsWith("REF:"))
                                        {
                                            // A REF cell looks like "REF:Table:Id:Display:value".
                                            // The last colon-separated part becomes the stored
                                            // value, so a value containing ':' keeps only the text
                                            // after its final colon.
                                            string[] lvals = sval.Split(":");
                                            val = lvals[lvals.Length - 1].Trim(); //REF:Client:Id:Name:[Id Name]                                
                                            // The first REF cell in a column sets Namespace to
                                            // "Table.Id" and Caption to "Table.Display"; later
                                            // rows leave them alone, and the column stays string.
                                            // "REF:Client:Id:Name:7" gives "Client.Id",
                                            // "Client.Name" and value "7". Fewer than four parts
                                            // makes lvals[3] throw.
                                            if (rs.Columns[i].Namespace.Trim() == string.Empty)
                                            {
                                                rs.Columns[i].Namespace = lvals[1] + "." + lvals[2];
                                                rs.Columns[i].Caption = lvals[1] + "." + lvals[3];
                                            }
                                        }
                                        #endregion

                                        #region Auto cast to Boolean
                                        else if ((sval == "True" || sval == "False") && rs.Columns[i].DataType == typeof(string) && rs.Rows.Count == 0)
                                        {
                                            rs.Columns[i].DataType = typeof(bool);
                                        }
                                        #endregion

                                        #endregion
                                    }

                                    vals.Add(val);
                                }

                                //Add new Row
                                rs.Rows.Add(vals.ToArray());
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure in the try, from malformed JSON to one bad cell
                            // conversion, surfaces with the raw response as its message and no
                            // inner exception.
                            throw new Exception(output);
                        }
                    }
                }
            }

            return rs;
        }

        /// <summary>
        /// Fills one new TObject per row of the GetData table, copying each column into the public
        /// property with exactly the same name, compared case-sensitively. TObject needs a public
        /// parameterless constructor for Activator.CreateInstance&lt;TObject&gt;().
        /// </summary>
        public List<TObject> GetData<TObject>(string aProjectName, string aObjectName, string aParams)
        {
            //aParams: Modifiers are used to return only columns matching typeof(TObject).GetProperties()
            //Note: Don't add the '(' param ')' in the URL, they are added automatically.
            using (DataTable dt = GetData(aProjectName, aObjectName, aParams))
            {
                List<TObject> items = new List<TObject>();

                // TObject
                List<System.Reflection.PropertyInfo> lpi = new List<System.Reflection.PropertyInfo>(typeof(TObject).GetProperties());

                // A type without public properties returns an empty list, though the request has
                // already been made.
                if (lpi.Count == 0) return items; // exit

                // The reader returns rows in table order, which is reply order, so the first reply
                // element becomes the first object.
                DataTableReader dr = dt.CreateDataReader();
                object val = null;
                string valname = "";

                //Keep Index values in a list for performance
                List<int> pivs = new List<int>();

                //Keep DataReader Index values in a list for performance
                List<int> divs = new List<int>();
                                

                //Map structure, we need that when adding new Childs objects
                for (int i = 0; i < lpi.Count; i++)
                {
                    // pivs and divs are parallel: entry k pairs property index pivs[k] with column
                    // index divs[k]. Properties {Id, Name} and columns {Name, Id, Extra} give pivs
                    // = [0, 1] and divs = [1, 0]; Extra gets no entry and is never copied.
                    for (int y = 0; y < dr.FieldCount; y++)
                    {
                        if(lpi[i].Name == dr.GetName(y))
                        {
                            pivs.Add(i);
                            divs.Add(y);
                        }
                    }
                }

                int indexset = -1;

                while (dr.Read())
                {
                    // Each row gets a new instance; properties with no matching column or a DBNull
                    // cell keep whatever the constructor set.
                    TObject itemdt = Activator.CreateInstance<TObject>();

                    for (int i = 0; i < dr.FieldCount; i++)
                    {                        
                        // get the column name
                        valname = dr.GetName(i);

                        // get the current value
                        val = dr.GetValue(i);


                        // IndexOf maps this reader column back to its pair; -1 means no property
                        // has that name.
                        indexset = divs.IndexOf(i);
                        if (val.GetType() == typeof(System.DBNull) || indexset < 0)
                        {
                            //ignore but leave Null values.
                            continue;
                        }                                                
                        else
                        {                            
                            //TObject without this Property, ignore                                                     
                           
                            if (val.GetType() == typeof(System.Guid))
                            {
                                //Cast error using Guid
                                val = val.ToString();
                            }

                            // The conversion follows the property type, not the cell: a string
                            // "12" goes into an int property through int.Parse. These conversions
                            // sit outside the try, so "12.5" for an int property throws
                            // FormatException out of the method and no list is returned.
                            if (lpi[pivs[indexset]].PropertyType == typeof(DateTime))
                            {
                                val = Convert.ToDateTime(val);
                            }
                            else if (lpi[pivs[indexset]].PropertyType == typeof(decimal))
                            {
                                val = Convert.ToDecimal(val);
                            }                            
                            else if (lpi[pivs[indexset]].PropertyType == typeof(int))
                            {
                                val = int.Parse(val.ToString());
                            }

                            // If SetValue rejects the value's type, the catch retries with its
                            // text, which only works for a string property: a bool cell read as
                            // True lands in a string property as "True". Any other mismatch throws
                            // again, uncaught.
                            try
                            {
                                lpi[pivs[indexset]].SetValue(itemdt, val, null); //Set value
                            }
                            catch
                            {                                
                                lpi[pivs[indexset]].SetValue(itemdt, val.ToString(), null); //Try string cast                                
                            }
                        }
                    }

                    items.Add(itemdt);
                }

                return items;
            }                
        }
        
        /// <summary>
        /// Same row-to-property copy as GetData&lt;TObject&gt;, but the target type comes from
        /// GetObjectDef, which costs a second request. Results are typed as object and must be read
        /// through reflection or dynamic access.
        /// </summary>
        public List<object> GetDataAsObjects(string aProjectName, string aObjectName, string aParams)
        {
            //aParams: Modifiers are used to return only columns matching typeof(TObject).GetProperties()
            //Note: Don't add the '(' param ')' in the URL, they are added automatically.
            using (DataTable dt = GetData(aProjectName, aObjectName, aParams))
            {
                List<object> items = new List<object>();

                // TObject
                object od = GetObjectDef(aProjectName, aObjectName);
                // Only the runtime type of od is used; each row gets a new instance, so the sample
                // values GetObjectDef placed in od are not carried over.
                List<System.Reflection.PropertyInfo> lpi = new List<System.Reflection.PropertyInfo>(od.GetType().GetProperties());

                // When every sample value in the definition was empty the emitted type has no
                // properties, and the list is empty even if rows came back.
                if (lpi.Count == 0) return items; // exit

                DataTableReader dr = dt.CreateDataReader();
                object val = null;
                string valname = "";

                //Keep Index values in a list for performance
                List<int> pivs = new List<int>();

                //Keep DataReader Index values in a list for performance
                List<int> divs = new List<int>();


                //Map structure, we need that when adding new Childs objects
                for (int i = 0; i < lpi.Count; i++)
                {
                    for (int y = 0; y < dr.FieldCount; y++)
                    {
                        if (lpi[i].Name == dr.GetName(y))
                        {
                            pivs.Add(i);
                            divs.Add(y);
                        }
                    }
                }

                int indexset = -1;

                while (dr.Read())
                {
                    // Activator.CreateInstance(Type) works here because the emitted type has only
                    // the default public constructor.
                    object itemdt = Activator.CreateInstance(od.GetType());

                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        // get the column name
                        valname = dr.GetName(i);

                        // get the current value
                        val = dr.GetValue(i);


                        indexset = divs.IndexOf(i);
                        if (val.GetType() == typeof(System.DBNull) || indexset < 0 || val == null)
                        {
                            //ignore but leave Null values.
                            continue;
                        }
                        else
                        {
                            //TObject without this Property, ignore                                                     

                            if (val.GetType() == typeof(System.Guid))
                            {
                                //Cast error using Guid
                                val = val.ToString();
                            }
                            
                            if (lpi[pivs[indexset]].PropertyType == typeof(DateTime))
                            {
                                val = Convert.ToDateTime(val);
                            }
                            else if (lpi[pivs[indexset]].PropertyType == typeof(decimal))
                            {
                                // TryParse takes the place of the throwing conversions of
                                // GetData<TObject>: "abc" for a decimal property becomes 0 instead
                                // of aborting the list.
                                decimal dval = 0;
                                decimal.TryParse(val.ToString(), out dval);
                                val = dval;
                            }                            
                            else if (lpi[pivs[indexset]].PropertyType == typeof(int))
                            {
                                // int.TryParse rejects fractions and values outside Int32, giving
                                // 0: "12.5" and "3000000000" both end as 0.
                                int ival = 0;
                                int.TryParse(val.ToString(), out ival);
                                val = ival;
                            }
                            else if (lpi[pivs[indexset]].PropertyType == typeof(LantadexReferenceField))
                            {
                                // Wraps the cell text with the column name; RefTable, RefId and
                                // RefDisplayField are not filled in here.
                                val = new LantadexReferenceField() { Name = valname, Value = val.ToString() };
                            }

                            try
                            {
                                lpi[pivs[indexset]].SetValue(itemdt, val, null); //Set value
                            }
                            catch
                            {
                                lpi[pivs[indexset]].SetValue(itemdt, val.ToString(), null); //Try string cast                                
                            }
                        }
                    }

                    items.Add(itemdt);
                }

                return items;
            }
        }




        /// <summary>
        /// Same reply format and cell conversion as GetData, against the GetDashboardData action
        /// and without a parameter segment.
        /// </summary>
        public DataTable GetDashboardData(string aProjectName, string aObjectName)
        {
            //Returns a DataSet with table data
            DataTable rs = new DataTable();

            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                // Call the api 
                string url = _BaseURL + "/GetDashboardData/" + aProjectName + "/" + aObjectName + "/" + "/";
                object val = "";
                string sval = "";
                var response = client.GetAsync(url);
                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();
                        JArray jArray = null;

                        try
                        {
                            jArray = JsonConvert.DeserializeObject<JArray>(output);
                            // As in GetData, an empty array throws here instead of giving an empty
                            // table.
                            IEnumerable<JToken> jObjHeader = jArray[0];

                            //Header
                            for (int i = 0; i < jObjHeader.Count(); i++)
                            {
                                JToken item = jObjHeader.ElementAt(i);
                                rs.Columns.Add(item.Path.Replace("[0].", ""));
                            }

                            List<object> vals = new List<object>();

                            //Rows
                            foreach (var jObj in jArray)
                            {
                                vals.Clear();

                                IEnumerable<JToken> jObjRow = jObj;

                                for (int i = 0; i < jObjRow.Count(); i++)
                                {
                                    JToken item = jObjRow.ElementAt(i);

                                    val = item.First != null ? item.First.ToObject<object>() : "";
                                    if (val != null)
                                    {
                                        sval = val.ToString();

                                        #region convert BLOB, DATE and REF types to object using DataSet Namespace property                                            

                                        #region BLOB (Should be Base64 encoded)
                                        // This conversion block is an independent copy of the one
                                        // in GetData, and the private GetChildData holds a third;
                                        // a change to one does not reach the others.
                                        if (sval.StartsWith("BLOB:"))
                                        {
                                            val = sval.Split("BLOB:")[1].Trim();
                                            val = val.ToString().FromBase64ToBytes();
                                            if (rs.Columns[i].DataType == typeof(string) && rs.Rows.Count == 0) rs.Columns[i].DataType = typeof(byte[]);
                                            if (rs.Columns[i].DataType == typeof(string)) val = sval;
                                        }
                                        #endregion

                                        #region DT (Date)
                                        else if (sval.StartsWith("DT:"))
                                        {
                                            DateTime dt;
                                            DateTime.TryParse(sval.Split("DT:")[1].Trim(), out dt);
                                            val = dt;
                                            if (rs.Columns[i].DataType == typeof(string) && rs.Rows.Count == 0) rs.Columns[i].DataType = typeof(DateTime);
                                            if (rs.Columns[i].DataType == typeof(string)) val = sval;
                                        }
                                        #endregion

                                        #region REF (Reference to a Relation)
                                        else if (sval.StartsWith("REF:"))
                                        {
                                            string[] lvals = sval.Split(":");
                                            val = lvals[lvals.Length - 1].Trim(); //REF:Client:Id:Name:[Id Name]                                
                                            if (rs.Columns[i].Namespace.Trim() == string.Empty)
                                            {
                                                rs.Columns[i].Namespace = lvals[1] + "." + lvals[2];
                                                rs.Columns[i].Caption = lvals[1] + "." + lvals[3];
                                            }
                                        }
                                        #endregion

                                        #region Auto cast to Boolean
                                        else if ((sval == "True" || sval == "False") && rs.Columns[i].DataType == typeof(string) && rs.Rows.Count == 0)
                                        {
                                            rs.Columns[i].DataType = typeof(bool);
                                        }
                                        #endregion

                                        #endregion
                                    }

                                    vals.Add(val);
                                }

                                //Add new Row
                                rs.Rows.Add(vals.ToArray());
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(output);
                        }
                    }
                }
            }

            return rs;
        }
        

        /// <summary>
        /// Each property of each array element becomes one LantadexParam. Its value is a
        /// comma-separated list of "text|key" pairs stored as Values[key] = text, so "North|1,
        /// South|2" gives {"1": "North", "2": "South"}.
        /// </summary>
        public List<LantadexParam> GetParamsWithData(string aProjectName, string aObjectName)
        {
            List<LantadexParam> rs = new List<LantadexParam>();

            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                // Call the api                
                string url = _BaseURL + "/GetParamWithData/" + aProjectName + "/" + aObjectName + "/" + "/";
                string val = "";
                string realval = "";
                var response = client.GetAsync(url);

                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        try
                        {
                            JArray jArray = JsonConvert.DeserializeObject<JArray>(output);

                            foreach (var jObj in jArray)
                            {
                                IEnumerable<JToken> jObjIt = jObj;

                                for (int i = 0; i < jObjIt.Count(); i++)
                                {
                                    JToken item = jObjIt.ElementAt(i);

                                    LantadexParam dp = new LantadexParam();
                                    // The property's own name, whichever element holds it.
                                    dp.Name = ((JProperty)item).Name;
                                    // Values is created before the value is tested, so a parameter
                                    // with an empty value still gets an empty dictionary rather
                                    // than null.
                                    dp.Values = new Dictionary<string, string>();

                                    val = item.First != null ? item.First.Value<string>() : "";
                                    if (!string.IsNullOrEmpty(val))
                                    {
                                        // Splitting on ',' first means a text containing a comma
                                        // is cut into separate pairs.
                                        var lval = val.Split(',');
                                        foreach (var itemVal in lval)
                                        {
                                            var litemVal = itemVal.Split('|');
                                            if (litemVal.Length == 0) continue;

                                            // A pair without '|' throws IndexOutOfRangeException
                                            // on [1], and a key that repeats makes Dictionary.Add
                                            // throw; either aborts the call with the raw body as
                                            // message.
                                            realval = litemVal[1].Trim();
                                            val = litemVal[0].Trim();
                                             
                                            dp.Values.Add(realval, val);
                                                                                        
                                        }                                        
                                    }

                                    rs.Add(dp);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(output);
                        }
                    }
                }
            }

            return rs;
        }

        /// <summary>
        /// Calls the same GetParamWithData action as GetParamsWithData but keeps only the property
        /// names, in reply order, and ignores their values.
        /// </summary>
        public List<string> GetParams(string aProjectName, string aObjectName)
        {
            List<string> rs = new List<string>();

            using (var client = new HttpClient())
            {                
                // Authenticate: username & password in headers
                Authenticate(client);

                // Call the api                
                string url = _BaseURL + "/GetParamWithData/" + aProjectName + "/" + aObjectName + "/" + "/";
                var response = client.GetAsync(url);

                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        try
                        {
                            JArray jArray = JsonConvert.DeserializeObject<JArray>(output);

                            foreach (var jObj in jArray)
                            {
                                IEnumerable<JToken> jObjIt = jObj;

                                for (int i = 0; i < jObjIt.Count(); i++)
                                {
                                    JToken item = jObjIt.ElementAt(i);

                                    rs.Add(((JProperty)item).Name);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(output);
                        }
                    }
                }
            }

            return rs;
        }

        /// <summary>
        /// Each array element is one action; only Caption, ForeignTable, ForeignColumns,
        /// LocalColumns and Image are read, and other properties are ignored.
        /// </summary>
        public List<LantadexAction> GetActions(string aProjectName, string aObjectName)
        {
            List<LantadexAction> rs = new List<LantadexAction>();

            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                // Call the api                
                string url = _BaseURL + "/GetActions/" + aProjectName + "/" + aObjectName + "/" + "/";
                string val = "";
                string propName = "";
                var response = client.GetAsync(url);
                
                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        try
                        {
                            JArray jArray = JsonConvert.DeserializeObject<JArray>(output);

                            // Indexed rather than foreach because i is needed to strip the
                            // element's own "[i]." prefix from each property path.
                            for (int i = 0; i < jArray.Count; i++)
                            {
                                IEnumerable<JToken> jObj = jArray[i]; //JSON DataSet
                                   
                                LantadexAction item = new LantadexAction();

                                for(int y = 0; y < jObj.Count(); y++)
                                {
                                    JToken valItem = jObj.ElementAt(y);                                    

                                    // Path carries the element's index, e.g. "[2].Caption" when i
                                    // is 2, so the replace gives "Caption".
                                    propName = valItem.Path.Replace("[" + i.ToString() + "].", "");
                                    val = valItem.First != null ? valItem.First.Value<string>() : "";
                                    switch (propName)
                                    {
                                        case "Caption":
                                            item.Caption = val;
                                            break;
                                        case "ForeignTable":
                                            // The marker "CB" makes a custom-button action; any
                                            // other value, empty included, makes a Child action,
                                            // the only type the GetChildData overloads accept.
                                            if (val == "CB")
                                            {
                                                item.ActionType = LantadexActionType.CustomButton;
                                            }
                                            else
                                            {
                                                item.ActionType = LantadexActionType.Child;
                                            }

                                            item.ForeignTable = val;                                                                                        

                                            break;
                                        case "ForeignColumns":
                                            if (val != "CB")
                                            {
                                                // Column lists are '|'-separated with empty parts
                                                // dropped: "Id||Code" gives [Id, Code]. GetChildData
                                                // pairs LocalColumns[i] with ForeignColumns[i], so
                                                // both lists must be in the same order and
                                                // ForeignColumns at least as long.
                                                string[] lval = val.Split("|", StringSplitOptions.RemoveEmptyEntries);

                                                item.ForeignColumns = lval.ToList();
                                            }
                                            else
                                            {
                                                // CB actions get empty lists rather than null, so
                                                // code walking the column lists sees no pairs.
                                                item.ForeignColumns = new List<string>();
                                            }
                                            break;
                                        case "LocalColumns":
                                            if (val != "CB")
                                            {
                                                string[] lval = val.Split("|", StringSplitOptions.RemoveEmptyEntries);

                                                item.LocalColumns = lval.ToList();
                                            }
                                            else
                                            {
                                                item.LocalColumns = new List<string>();
                                            }
                                            break;
                                        case "Image":
                                            // An image is read only when tagged "BLOB:"; any other
                                            // value leaves Image unset.
                                            if (val.StartsWith("BLOB:"))
                                            {                                                
                                                string[] lvals = val.Split(":");                                                
                                                if (lvals.Length == 0) break;                                                                                                                                                                                                
                                                                                                
                                                try
                                                {                                                                            
                                                    // lvals[1] is the text between the first and second
                                                    // colon. A Base64 payload holds no colons, and the
                                                    // leading space in "BLOB: xyz" is skipped by Base64
                                                    // decoding. A payload that will not decode leaves
                                                    // Image null.
                                                    item.Image = BitmapFromBase64(lvals[1]);

                                                    break;
                                                }
                                                catch (Exception ex)
                                                {
                                                }
                                            }
                                            break;
                                    }
                                    
                                }
                                
                                
                                // Each element adds one action, even when none of its properties
                                // were recognised.
                                rs.Add(item);
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(output);
                        }                      
                    }
                }
            }

            return rs;
        }
        
        /// <summary>
        /// Builds "Foreign=Local" pairs from the row. With LocalColumns [Id, Code], ForeignColumns
        /// [ParentId, ParentCode] and a row holding 7 and "A", the filter is
        /// "ParentId=7,ParentCode=A".
        /// </summary>
        public DataTable GetChildData(string aProjectName, LantadexAction aActionParam, DataRow aCurrentRow)
        {
            DataTable rs = new DataTable();            

            // Checked here as well, before the row is indexed by column lists that a CB action
            // leaves empty.
            if (aActionParam.ActionType != LantadexActionType.Child)
            {
                throw new Exception("Action should be Child");
            }

            string aparams = "";
            for (int i = 0; i < aActionParam.LocalColumns.Count; i++)
            {                                                            
                // A LocalColumns name missing from the row's table makes the DataRow indexer throw
                // ArgumentException. A DBNull cell gives an empty value, as in "ParentId=", and
                // values are not escaped, so a ',' or '=' in one changes how the server splits the
                // filter.
                aparams += aActionParam.ForeignColumns[i] + "=" + aCurrentRow[aActionParam.LocalColumns[i]].ToString();
                if (i < aActionParam.LocalColumns.Count - 1) aparams += ",";
            }

            rs = GetChildData(aProjectName, aActionParam, aparams);

            return rs;
        }

        /// <summary>
        /// Runs the action through ExecuteAction against ForeignTable with the prepared filter and
        /// parses the reply exactly as GetData does, apart from the empty-reply check below.
        /// </summary>
        private DataTable GetChildData(string aProjectName, LantadexAction aActionParam, string aParams)
        {
            DataTable rs = new DataTable();

            if (aActionParam.ActionType != LantadexActionType.Child)
            {
                throw new Exception("Action should be Child");
            }

            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                // Call the api 
                string url = _BaseURL + "/ExecuteAction/" + aProjectName + "/" + aActionParam.ForeignTable + "/" + aParams + "/" + "/";
                object val = "";
                string sval = "";
                // ForeignTable "Orders" with filter "ParentId=7" requests _BaseURL +
                // "/ExecuteAction/P/Orders/ParentId=7//" for project "P".
                var response = client.GetAsync(url);
                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        // All brackets are stripped before the test, so "[]", "[ ]" and "[[]]" all
                        // count as empty. This check sits outside the try, so the caller sees "No
                        // data" rather than the raw body.
                        if (output.Replace("[", "").Replace("]", "").Trim() == string.Empty)
                        {
                            throw new Exception("No data");
                        }

                        JArray jArray = null;

                        try
                        {
                            jArray = JsonConvert.DeserializeObject<JArray>(output);
                            // A reply that passed the check above but is not an array, such as
                            // "{}", still fails here and is reported with the raw body.
                            IEnumerable<JToken> jObjHeader = jArray[0];

                            //Header
                            for (int i = 0; i < jObjHeader.Count(); i++)
                            {
                                JToken item = jObjHeader.ElementAt(i);
                                rs.Columns.Add(item.Path.Replace("[0].", ""));
                            }

                            List<object> vals = new List<object>();

                            //Rows
                            foreach (var jObj in jArray)
                            {
                                vals.Clear();

                                IEnumerable<JToken> jObjRow = jObj;

                                for (int i = 0; i < jObjRow.Count(); i++)
                                {
                                    JToken item = jObjRow.ElementAt(i);

                                    val = item.First != null ? item.First.ToObject<object>() : "";
                                    if (val != null)
                                    {
                                        sval = val.ToString();

                                        #region convert BLOB, DATE and REF types to object using DataSet Namespace property                                            

                                        #region BLOB (Should be Base64 encoded)
                                        if (sval.StartsWith("BLOB:"))
                                        {
                                            val = sval.Split("BLOB:")[1].Trim();
                                            val = val.ToString().FromBase64ToBytes();
                                            if (rs.Columns[i].DataType == typeof(string) && rs.Rows.Count == 0) rs.Columns[i].DataType = typeof(byte[]);
                                            if (rs.Columns[i].DataType == typeof(string)) val = sval;
                                        }
                                        #endregion

                                        #region DT (Date)
                                        else if (sval.StartsWith("DT:"))
                                        {
                                            DateTime dt;
                                            DateTime.TryParse(sval.Split("DT:")[1].Trim(), out dt);
                                            val = dt;
                                            if (rs.Columns[i].DataType == typeof(string) && rs.Rows.Count == 0) rs.Columns[i].DataType = typeof(DateTime);
                                            if (rs.Columns[i].DataType == typeof(string)) val = sval;
                                        }
                                        #endregion

                                        #region REF (Reference to a Relation)
                                        else if (sval.StartsWith("REF:"))
                                        {
                                            string[] lvals = sval.Split(":");
                                            val = lvals[lvals.Length - 1].Trim(); //REF:Client:Id:Name:[Id Name]                                
                                            if (rs.Columns[i].Namespace.Trim() == string.Empty)
                                            {
                                                rs.Columns[i].Namespace = lvals[1] + "." + lvals[2];
                                                rs.Columns[i].Caption = lvals[1] + "." + lvals[3];
                                            }
                                        }
                                        #endregion

                                        #region Auto cast to Boolean
                                        else if ((sval == "True" || sval == "False") && rs.Columns[i].DataType == typeof(string) && rs.Rows.Count == 0)
                                        {
                                            rs.Columns[i].DataType = typeof(bool);
                                        }
                                        #endregion

                                        #endregion
                                    }

                                    vals.Add(val);
                                }

                                //Add new Row
                                rs.Rows.Add(vals.ToArray());
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(output);
                        }
                    }
                }

            }

            return rs;
        }

        /// <summary>
        /// Builds the filter from properties of aCurrentObject whose names appear in LocalColumns,
        /// one pair for each such property whose value is not null. If none match, the filter
        /// segment is empty.
        /// </summary>
        public List<TObject> GetChildData<TObject>(string aProjectName, LantadexAction aActionParam, object aCurrentObject)
        {
            //Serialize current Row

            string aparams = "";
            string valLocalColumn = "";
            string val = "";
            object propVal = null;
            PropertyInfo pi = null;

            // Uses the runtime type of aCurrentObject, so an instance returned by GetDataAsObjects
            // works as well as a compiled class.
            List<PropertyInfo> lpi = new List<System.Reflection.PropertyInfo>(aCurrentObject.GetType().GetProperties());

            for (int i = 0; i < aActionParam.LocalColumns.Count; i++)
            {
                //From LocalColumn name find a Property Name from aCurrentObject
                pi = lpi.Find(t => t.Name == aActionParam.LocalColumns[i]);

                // Find returns the first property whose name matches exactly, or null; a
                // LocalColumns entry with no such property adds nothing to the filter.
                if(pi != null)
                {
                    //Search a LocalColum name ex. Id
                    valLocalColumn = aActionParam.LocalColumns.Find(t => t == pi.Name);

                    if (!string.IsNullOrEmpty(valLocalColumn))
                    {
                        propVal = pi.GetValue(aCurrentObject);
                        if(propVal != null)
                        {
                            val = propVal.ToString();
                            aparams += aActionParam.ForeignColumns[i] + "=" + val;
                            if (i < aActionParam.LocalColumns.Count - 1) aparams += ",";
                        }
                    }
                }                                
            }            
                        
            // The private overload checks the action type again and performs the request.
            using (DataTable dt = GetChildData(aProjectName, aActionParam, aparams))
            {
                List<TObject> items = new List<TObject>();

                // TObject
                List<System.Reflection.PropertyInfo> lpic = new List<System.Reflection.PropertyInfo>(typeof(TObject).GetProperties());

                // When TObject has no public properties the child rows are discarded and an empty
                // list comes back.
                if (lpic.Count == 0) return items; // exit

                DataTableReader dr = dt.CreateDataReader();
                object cellVal = null;
                string valname = "";

                //Keep Index values in a list for performance
                List<int> pivs = new List<int>();

                //Keep DataReader Index values in a list for performance
                List<int> divs = new List<int>();


                //Map structure, we need that when adding new Childs objects
                for (int i = 0; i < lpic.Count; i++)
                {
                    for (int y = 0; y < dr.FieldCount; y++)
                    {
                        if (lpic[i].Name == dr.GetName(y))
                        {
                            pivs.Add(i);
                            divs.Add(y);
                        }
                    }
                }

                int indexset = -1;

                while (dr.Read())
                {
                    // The copy loop below matches GetData<TObject> step for step, with the same
                    // name matching and conversions.
                    TObject itemdt = Activator.CreateInstance<TObject>();

                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        // get the column name
                        valname = dr.GetName(i);

                        // get the current value
                        cellVal = dr.GetValue(i);


                        indexset = divs.IndexOf(i);
                        if (cellVal.GetType() == typeof(System.DBNull) || indexset < 0)
                        {
                            //ignore but leave Null values.
                            continue;
                        }
                        else
                        {
                            //TObject without this Property, ignore                                                     

                            if (cellVal.GetType() == typeof(System.Guid))
                            {
                                //Cast error using Guid
                                cellVal = cellVal.ToString();
                            }


                            // As in GetData<TObject>, Convert.ToDecimal and int.Parse run outside
                            // the try, so one non-numeric cell in a numeric property aborts the
                            // whole list.
                            if (lpic[pivs[indexset]].PropertyType == typeof(DateTime))
                            {
                                cellVal = Convert.ToDateTime(cellVal);
                            }
                            else if (lpic[pivs[indexset]].PropertyType == typeof(decimal))
                            {
                                cellVal = Convert.ToDecimal(cellVal);
                            }
                            else if (lpic[pivs[indexset]].PropertyType == typeof(int))
                            {
                                cellVal = int.Parse(cellVal.ToString());
                            }

                            try
                            {
                                lpic[pivs[indexset]].SetValue(itemdt, cellVal, null); //Set value
                            }
                            catch
                            {
                                lpic[pivs[indexset]].SetValue(itemdt, cellVal.ToString(), null); //Try string cast                                
                            }
                        }
                    }

                    items.Add(itemdt);
                }

                return items;
            }

            
        }
    
        /// <summary>
        /// Same filter building as GetChildData&lt;TObject&gt;, but each row becomes an instance of
        /// the type that GetObjectDef emits for the action's ForeignTable.
        /// </summary>
        public List<object> GetChildDataAsObjects(string aProjectName, LantadexAction aActionParam, object aCurrentObject)
        {
            //Serialize current Row

            string aparams = "";
            string valLocalColumn = "";
            string val = "";
            object propVal = null;
            PropertyInfo pi = null;

            List<PropertyInfo> lpi = new List<System.Reflection.PropertyInfo>(aCurrentObject.GetType().GetProperties());

            for (int i = 0; i < aActionParam.LocalColumns.Count; i++)
            {
                //From LocalColumn name find a Property Name from aCurrentObject
                pi = lpi.Find(t => t.Name == aActionParam.LocalColumns[i]);

                if (pi != null)
                {
                    //Search a LocalColum name ex. Id
                    valLocalColumn = aActionParam.LocalColumns.Find(t => t == pi.Name);

                    if (!string.IsNullOrEmpty(valLocalColumn))
                    {
                        propVal = pi.GetValue(aCurrentObject);
                        if (propVal != null)
                        {
                            val = propVal.ToString();
                            aparams += aActionParam.ForeignColumns[i] + "=" + val;
                            if (i < aActionParam.LocalColumns.Count - 1) aparams += ",";
                        }
                    }
                }
            }

            // Two requests follow: the child rows first, then the definition of ForeignTable.
            using (DataTable dt = GetChildData(aProjectName, aActionParam, aparams))
            {
                List<object> items = new List<object>();

                // TObject
                object od = GetObjectDef(aProjectName, aActionParam.ForeignTable);
                List<System.Reflection.PropertyInfo> lpic = new List<System.Reflection.PropertyInfo>(od.GetType().GetProperties());

                if (lpic.Count == 0) return items; // exit

                DataTableReader dr = dt.CreateDataReader();
                object cellVal = null;
                string valname = "";

                //Keep Index values in a list for performance
                List<int> pivs = new List<int>();

                //Keep DataReader Index values in a list for performance
                List<int> divs = new List<int>();


                //Map structure, we need that when adding new Childs objects
                for (int i = 0; i < lpic.Count; i++)
                {
                    for (int y = 0; y < dr.FieldCount; y++)
                    {
                        if (lpic[i].Name == dr.GetName(y))
                        {
                            pivs.Add(i);
                            divs.Add(y);
                        }
                    }
                }

                int indexset = -1;

                while (dr.Read())
                {
                    object itemdt = Activator.CreateInstance(od.GetType());

                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        // get the column name
                        valname = dr.GetName(i);

                        // get the current value
                        cellVal = dr.GetValue(i);


                        indexset = divs.IndexOf(i);
                        if (cellVal.GetType() == typeof(System.DBNull) || indexset < 0)
                        {
                            //ignore but leave Null values.
                            continue;
                        }
                        else
                        {
                            //TObject without this Property, ignore                                                     

                            if (cellVal.GetType() == typeof(System.Guid))
                            {
                                //Cast error using Guid
                                cellVal = cellVal.ToString();
                            }


                            // An empty cell becomes null here. Reflection passes null to a
                            // value-type setter as its zero value, so "" ends as
                            // DateTime.MinValue, 0m or 0 in the emitted type's non-nullable
                            // properties.
                            if (lpic[pivs[indexset]].PropertyType == typeof(DateTime))
                            {
                                if (cellVal.ToString() != "")
                                {
                                    cellVal = Convert.ToDateTime(cellVal);
                                }
                                else { cellVal = null; }
                            }
                            else if (lpic[pivs[indexset]].PropertyType == typeof(decimal))
                            {
                                if (cellVal.ToString() != "")
                                {
                                    cellVal = Convert.ToDecimal(cellVal);
                                }
                                else { cellVal = null; }
                            }
                            else if (lpic[pivs[indexset]].PropertyType == typeof(int))
                            {
                                if (cellVal.ToString() != "")
                                {
                                    cellVal = int.Parse(cellVal.ToString());
                                }
                                else { cellVal = null; }
                            }
                            else if (lpic[pivs[indexset]].PropertyType == typeof(LantadexReferenceField))
                            {
                                // As in GetDataAsObjects, only Name and Value are set; the
                                // reference details stay empty.
                                cellVal = new LantadexReferenceField() { Name = valname, Value = cellVal.ToString() };
                            }

                            try
                            {
                                lpic[pivs[indexset]].SetValue(itemdt, cellVal, null); //Set value
                            }
                            catch
                            {
                                lpic[pivs[indexset]].SetValue(itemdt, cellVal.ToString(), null); //Try string cast                                
                            }
                        }
                    }

                    items.Add(itemdt);                    
                }
                
                return items;
            }
        }








        /// <summary>
        /// Sends the enum's numeric value as a path segment. The reply is an array of Base64
        /// strings, and each becomes one list item.
        /// </summary>
        public List<object> GetReport(string aProjectName, string aObjectName, LantadexReportType aReportType, string aParams)
        {
            //Returns a List Report Images
            List<object> rs = new List<object>();

            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                // Call the api
                string url = _BaseURL + "/GetReport/" + aProjectName + "/" + aObjectName + "/" + ((int)aReportType).ToString() + "/" + aParams + "/" + "/";
                var response = client.GetAsync(url);
                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        try
                        {
                            // Deserializing to string[] also accepts an empty array, which gives
                            // an empty list.
                            string[] kresults = JsonConvert.DeserializeObject<string[]>(output);


                            foreach (string base64 in kresults)
                            {
                                object rsItem = new object();

                                // The item type depends on aReportType: Html gives a UTF-8 string,
                                // Images a byte[], Pdf a MemoryStream or null when decoding fails.
                                // Any other enum value adds a bare object.
                                switch (aReportType)
                                {
                                    case LantadexReportType.Html:                                        
                                        rsItem = StringFromBase64(base64);
                                        break;
                                    case LantadexReportType.Images:
                                        rsItem = System.Convert.FromBase64String(base64);
                                        break;
                                    case LantadexReportType.Pdf:
                                        rsItem = StreamFromBase64(base64);
                                        break;
                                }

                                rs.Add(rsItem);                                         
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(output);
                        }
                    }
                }
            }

            return rs;
        }

        /// <summary>
        /// Checks permissions with an extra GetUserInfo request before the report request. The
        /// stored key goes raw into a URL segment, and the prompt escaped, so that '/' or '?' in it
        /// stay in its segment. The first array entry holds the Base64 file.
        /// </summary>
        public MemoryStream GetAiReport(string aProjectName, string aPrompt)
        {
            // The permission check costs one extra request on every call, so a changed permission
            // takes effect on the next call.
            LantadexUserInfo ui = GetUserInfo(_Username, _Password);
            if(!ui.AiReports)
            {
                throw new Exception("No permission to use AiReport services");
            }

            // Written bytes leave Position at the end of the stream, so a reader must seek to 0
            // first; the stream stays empty when the first entry is null.
            MemoryStream rs = new MemoryStream();

            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                // Call the api
                string url = _BaseURL + "/GetAiReport/" + aProjectName + "/" + _OpenAiKey + "/" + "1" + "/" + Uri.EscapeDataString(aPrompt) + "/" + "/";
                var response = client.GetAsync(url);
                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        try
                        {
                            string[] kresults = JsonConvert.DeserializeObject<string[]>(output);


                            // First() throws on an empty array, which the catch turns into an
                            // exception carrying the raw body.
                            if (kresults.First() != null)
                            {
                                rs.Write(kresults.First().FromBase64ToBytes());
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(output);
                        }
                    }
                }
            }

            return rs;
        }

        /// <summary>
        /// Same permission check and reply shape as GetAiReport, without the "1" segment. The first
        /// entry passes through FromBase64StringToString, and "" is returned when it is null.
        /// </summary>
        public string GetAiReportAsHtml(string aProjectName, string aPrompt)
        {
            string rs = "";
            LantadexUserInfo ui = GetUserInfo(_Username, _Password);
            if (!ui.AiReports)
            {
                throw new Exception("No permission to use AiReport services");
            }

            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                // Call the api
                string url = _BaseURL + "/GetAiReportAsHtml/" + aProjectName + "/" + _OpenAiKey + "/" + Uri.EscapeDataString(aPrompt) + "/" + "/";
                var response = client.GetAsync(url);
                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        try
                        {
                            string[] kresults = JsonConvert.DeserializeObject<string[]>(output);


                            if (kresults.First() != null)
                            {
                                rs = kresults.First().FromBase64StringToString();
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(output);
                        }
                    }
                }
            }

            return rs;
        }

        /// <summary>
        /// Same flow as GetAiReport apart from the action name and the missing "1" segment; the
        /// returned stream is likewise positioned at its end.
        /// </summary>
        public MemoryStream GetAiReportAsXls(string aProjectName, string aPrompt)
        {
            LantadexUserInfo ui = GetUserInfo(_Username, _Password);
            if (!ui.AiReports)
            {
                throw new Exception("No permission to use AiReport services");
            }

            MemoryStream rs = new MemoryStream();

            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                // Call the api
                string url = _BaseURL + "/GetAiReportAsXls/" + aProjectName + "/" + _OpenAiKey + "/" + Uri.EscapeDataString(aPrompt) + "/" + "/";
                var response = client.GetAsync(url);
                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        try
                        {
                            string[] kresults = JsonConvert.DeserializeObject<string[]>(output);


                            if (kresults.First() != null)
                            {
                                rs.Write(kresults.First().FromBase64ToBytes());
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(output);
                        }
                    }
                }
            }

            return rs;
        }

        /// <summary>
        /// Builds a runtime type whose public properties mirror the sample values of the object
        /// definition: "true"/"false" give bool, "0" gives int, "0.00" gives decimal, "DT:..."
        /// gives DateTime, "BLOB:..." gives byte[], "REF:..." gives LantadexReferenceField, and
        /// anything else gives string. Each call defines a new collectible assembly, freed once
        /// nothing uses its type, so types from two calls are never equal even for the same object.
        /// </summary>
        public object GetObjectDef(string aProjectName, string aObjectName)
        {
            object rs = null;

            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                // Call the api
                string url = _BaseURL + "/GetObjectDef/" + aProjectName + "/" + aObjectName + "/" + "/";
                var response = client.GetAsync(url);
                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        try
                        {                            
                            // The reply must be one JSON object mapping field names to sample
                            // values, not an array; an array makes this throw.
                            JObject kresults = JsonConvert.DeserializeObject<JObject>(output);

                            // Create a dynamic type using Reflection.Emit
                            AssemblyName myAsmName = new AssemblyName();
                            myAsmName.Name = "DynAssembly";
                            AssemblyBuilder myAsmBuilder = AssemblyBuilder.DefineDynamicAssembly(myAsmName, AssemblyBuilderAccess.RunAndCollect);
                            ModuleBuilder mymodule = myAsmBuilder.DefineDynamicModule("DynamicModule");
                            // The type takes aObjectName as its name; each call builds its own
                            // module, so repeated names never clash.
                            TypeBuilder myTypeBuilder = mymodule.DefineType(aObjectName, TypeAttributes.Public);
                            List<LantadexReferenceField> lrf = new List<LantadexReferenceField>();
                           
                            for(int i = 0; i < kresults.Count<JToken>(); i++)
                            {
                                JToken item = kresults.ElementAt<JToken>(i);

                                string propName = item.Path.Replace("[0].", "");
                                // A field whose sample is null or empty gets no property, so the
                                // AsObjects readers later drop that column from every row.
                                string typeName = item.First != null ? item.First.Value<string>() : "";
                                object typeVal = null;

                                if (!string.IsNullOrEmpty(typeName))
                                {
                                    //Create Property with right type
                                    switch (typeName.ToLower())
                                    {
                                        case "true": //Forwards to false
                                        case "false":
                                            typeVal = false;
                                            break;
                                        case "0":
                                            typeVal = 0;
                                            break;
                                        case "0.00":
                                            // Only the runtime type of the sample matters (decimal
                                            // here, Int32 above); the value itself is never stored
                                            // in the type.
                                            typeVal = 0.1m;
                                            break;
                                        default:
                                            if (typeName.ToUpper().StartsWith("DT:"))
                                            {
                                                typeVal = DateTime.Now;
                                            }
                                            else if (typeName.ToUpper().StartsWith("BLOB:"))
                                            {
                                                typeVal = new byte[1];
                                            }
                                            else if (typeName.ToUpper().StartsWith("REF:")) //REF:TableName:IdName:DisplayName
                                            {
                                                // "REF:Client:Id:Name" splits into four parts. Value
                                                // becomes "Name" and the property's type comes from
                                                // the placeholder built below, while lrf records
                                                // RefTable "Client", RefId "Id" and RefDisplayField
                                                // "Name" for the instance. Fewer than four parts
                                                // makes lvals[3] throw.
                                                string[] lvals = typeName.Split(":");
                                                typeVal = lvals[lvals.Length - 1].Trim(); //old way
                                                typeName = typeVal.ToString();
                                                typeVal = new LantadexReferenceField()
                                                {
                                                    Value = typeVal.ToString(),
                                                    RefTable = typeVal.ToString(),
                                                    RefId = typeVal.ToString(),
                                                    RefDisplayField = typeVal.ToString(),
                                                };

                                                lrf.Add(new LantadexReferenceField()
                                                {
                                                    Name = propName,
                                                    Value = typeName,
                                                    RefTable = lvals[1],
                                                    RefId = lvals[2],
                                                    RefDisplayField = lvals[3],
                                                });
                                            }
                                            else
                                            {
                                                // Plain text and numbers other than "0" and "0.00"
                                                // all give a string property.
                                                typeVal = "N/A";
                                            }                                            
                                            break;
                                    }
                                    
                                    
                                    // ptype is Boolean, Int32, Decimal, DateTime, Byte[],
                                    // LantadexReferenceField or String. Each property gets a
                                    // private backing field named "_" plus the name, which its
                                    // accessors read and write.
                                    Type ptype = typeVal.GetType();

                                    #region Set Field
                                    //Build Field
                                    //PropName = Prop Name
                                    FieldBuilder fieldBldr = myTypeBuilder.DefineField("_" + propName, ptype, FieldAttributes.Private);                                    
                                    #endregion

                                    #region Set Property
                                    //Build Property
                                    PropertyBuilder propBldr = myTypeBuilder.DefineProperty(propName,
                                                                     PropertyAttributes.None,
                                                                     ptype,
                                                                     null);
                                    #endregion

                                    #region Set Methods                                    

                                    // First, we'll define the behavior for the "get" property
                                    MethodBuilder getPropMthdBldr =
                                        myTypeBuilder.DefineMethod("get_" + propName,
                                                                   MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName,
                                                                   ptype,
                                                                   Type.EmptyTypes);

                                    // The getter pushes the instance (argument 0), loads the field
                                    // from it and returns the value.
                                    ILGenerator getIL = getPropMthdBldr.GetILGenerator();
                                    getIL.Emit(OpCodes.Ldarg_0);
                                    getIL.Emit(OpCodes.Ldfld, fieldBldr);
                                    getIL.Emit(OpCodes.Ret);


                                    // Now we'll define the "set" property
                                    MethodBuilder setPropMthdBldr =
                                        myTypeBuilder.DefineMethod("set_" + propName,
                                                                   MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName,
                                                                   null,
                                                                   new Type[] { ptype });

                                    ILGenerator setIL = setPropMthdBldr.GetILGenerator();
                                    // Argument 0 is the instance and argument 1 the new value;
                                    // Stfld writes the value into the field of that instance.
                                    setIL.Emit(OpCodes.Ldarg_0);
                                    setIL.Emit(OpCodes.Ldarg_1);
                                    setIL.Emit(OpCodes.Stfld, fieldBldr);
                                    setIL.Emit(OpCodes.Ret);
                                    
                                    #endregion

                                    #region Set Property

                                    // Last, we must map the two methods created above to our PropertyBuilder to 
                                    // their corresponding behaviors, "get" and "set" respectively. 
                                    propBldr.SetGetMethod(getPropMthdBldr);
                                    propBldr.SetSetMethod(setPropMthdBldr);
                                    
                                    #endregion
                                }
                            }
                            // Finish the type.
                            Type dynamicType = myTypeBuilder.CreateType();

                            // Create an instance of the type
                            rs = Activator.CreateInstance(dynamicType);

                            //We have a list of ref type columns. If there is same property, we have to do something with it                            
                            PropertyInfo[] tiProp = dynamicType.GetProperties();
                            LantadexReferenceField columnrefValue;

                            // Fills the sample instance: reference properties get their lrf entry,
                            // DateTime the current time, string the text "string" and int 0. bool,
                            // decimal and byte[] properties keep the CLR defaults false, 0 and
                            // null.
                            foreach(PropertyInfo p in tiProp)
                            {
                                if(p.PropertyType == typeof(LantadexReferenceField))
                                {
                                    //this is a fk column
                                    //search for annotation value

                                    columnrefValue = lrf.First(t => t.Name == p.Name);
                                    if(columnrefValue != null)
                                    {
                                        p.SetValue(rs, columnrefValue);
                                    }

                                    continue;
                                }
                                // The current time set here is a sample only; GetDataAsObjects and
                                // GetChildDataAsObjects create new instances and never copy these
                                // values.
                                if (p.PropertyType == typeof(DateTime))
                                {
                                    p.SetValue(rs, DateTime.Now);
                                    continue;
                                }

                                if (p.PropertyType == typeof(string))
                                {
                                    p.SetValue(rs, "string");
                                    continue;
                                }

                                if (p.PropertyType == typeof(int))
                                {
                                    p.SetValue(rs, 0);
                                    continue;
                                }
                            }

                            

                        }
                        catch (Exception ex)
                        {
                            // Errors from building the type are reported like JSON errors, with
                            // only the raw body as message.
                            throw new Exception(output);
                        }
                    }
                }
            }

            return rs;
        }

        /// <summary>
        /// Same request as GetObjectDef, but returns the body text as received, without parsing it
        /// or checking that it is JSON.
        /// </summary>
        public string GetObjectDefAsJson(string aProjectName, string aObjectName)
        {
            string rs = null;

            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                // Call the api
                string url = _BaseURL + "/GetObjectDef/" + aProjectName + "/" + aObjectName + "/" + "/";
                var response = client.GetAsync(url);
                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        try
                        {
                            rs = output;
                                                                                    
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(output);
                        }
                    }
                }
            }

            return rs;
        }

        /// <summary>
        /// Sends every public property as a string map: byte[] as "BLOB: &lt;base64&gt;", DateTime
        /// as "DT: yyyy-MM-dd" (the time of day is dropped), bool as "true"/"false", and others via
        /// ToString, a null as "". A null byte[] throws before any request. The map is wrapped in a
        /// one-element JSON array, Base64-encoded and posted in the form field "prompt".
        /// </summary>
        public void UpdateObject(string aProjectName, string aObjectName, object aObject)
        {
            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                //Convert aObject to something we can pass into the API
                
                string val = "";
                PropertyInfo[] lpi = aObject.GetType().GetProperties();
                Dictionary<string, string> pvs = new Dictionary<string, string>();
                object propVal = null;
                for (int i=0; i < lpi.Length; i++)
                {
                    propVal = lpi[i].GetValue(aObject);
                    // The tests use the declared property type, so DateTime? and bool? properties
                    // fall through to Convert.ToString and keep their default text form.
                    if (lpi[i].PropertyType == typeof(byte[])) //Blob
                    {
                        val = "BLOB: " + System.Convert.ToBase64String((byte[])propVal);
                    }
                    else if (lpi[i].PropertyType == typeof(DateTime))
                    {
                        val = "DT: " + ((DateTime)propVal).ToString("yyyy-MM-dd");
                    }
                    else if (lpi[i].PropertyType == typeof(bool))
                    {
                        val = ((bool)propVal).ToString().ToLower();
                    }
                    else { val = Convert.ToString(propVal); }

                    pvs.Add(lpi[i].Name, val);
                }

                // Before encoding, the text looks like [{"Id": "7", "Active": "true"}]: one object
                // inside an array, with every value a string. Indented adds only whitespace.
                string vals64 = ("[" + JsonConvert.SerializeObject(pvs, Newtonsoft.Json.Formatting.Indented) + "]").ToBase64String();

                // Call the api
                string url = _BaseURL + "/UpdateObject/" + aProjectName + "/" + aObjectName + "/" + "/";


                var content = new MultipartFormDataContent();
                content.Add(new StringContent(vals64), "prompt");

                var response = client.PostAsync(url, content);
                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        try
                        {                            
                            string[] kresults = JsonConvert.DeserializeObject<string[]>(output);
                            
                            // The reply must be a string array whose first entry is exactly
                            // "SUCCESS". Any other first entry becomes the exception message, and
                            // an empty array makes First() throw.
                            if (kresults.First() != "SUCCESS")
                            {
                                throw new Exception(kresults.First());
                            }                            
                        }
                        catch (Exception ex)
                        {
                            // Only the message survives, so the caller sees the server's first
                            // entry or the parsing error text, never the raw body.
                            throw new Exception(ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds and posts the same encoded map as UpdateObject(object), differing only in the
        /// action name in the URL.
        /// </summary>
        public void UpdateObjectEx(string aProjectName, string aObjectName, object aObject)
        {
            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                //Convert aObject to something we can pass into the API

                string val = "";
                PropertyInfo[] lpi = aObject.GetType().GetProperties();
                Dictionary<string, string> pvs = new Dictionary<string, string>();
                object propVal = null;
                for (int i = 0; i < lpi.Length; i++)
                {
                    propVal = lpi[i].GetValue(aObject);
                    if (lpi[i].PropertyType == typeof(byte[])) //Blob
                    {
                        val = "BLOB: " + System.Convert.ToBase64String((byte[])propVal);
                    }
                    else if (lpi[i].PropertyType == typeof(DateTime))
                    {
                        val = "DT: " + ((DateTime)propVal).ToString("yyyy-MM-dd");
                    }
                    else if (lpi[i].PropertyType == typeof(bool))
                    {
                        val = ((bool)propVal).ToString().ToLower();
                    }
                    else { val = Convert.ToString(propVal); }

                    pvs.Add(lpi[i].Name, val);
                }

                string vals64 = ("[" + JsonConvert.SerializeObject(pvs, Newtonsoft.Json.Formatting.Indented) + "]").ToBase64String();

                // Call the api
                string url = _BaseURL + "/UpdateObjectEx/" + aProjectName + "/" + aObjectName + "/" + "/";


                var content = new MultipartFormDataContent();
                content.Add(new StringContent(vals64), "prompt");

                var response = client.PostAsync(url, content);
                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        try
                        {
                            string[] kresults = JsonConvert.DeserializeObject<string[]>(output);

                            if (kresults.First() != "SUCCESS")
                            {
                                throw new Exception(kresults.First());
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Columns stand in for properties, and each column's DataType picks the format.
        /// </summary>
        public void UpdateObject(string aProjectName, string aObjectName, DataRow aDataRow)
        {
            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                //Convert aObject to something we can pass into the API
                Dictionary<string, string> pvs = new Dictionary<string, string>();
                string val = "";
                for (int i = 0; i < aDataRow.Table.Columns.Count; i++)
                {
                    // A DBNull in a byte[] or DateTime column fails the cast before any request is
                    // sent; in other columns DBNull becomes "" through ToString.
                    if (aDataRow.Table.Columns[i].DataType == typeof(byte[])) //Blob
                    {
                        val = "BLOB: " + System.Convert.ToBase64String((byte[])aDataRow[i]);
                    }
                    else if (aDataRow.Table.Columns[i].DataType == typeof(DateTime))
                    {
                        val = "DT: " + ((DateTime)aDataRow[i]).ToString("yyyy-MM-dd");
                    }
                    else if (aDataRow.Table.Columns[i].DataType == typeof(bool))
                    {
                        // ToString gives "True" or "False", lowered to match the object overload's
                        // "true" and "false".
                        val = aDataRow[i].ToString().ToLower();
                    }
                    else { val = aDataRow[i].ToString(); }

                    // Column names are unique within a DataTable, so Add never sees a duplicate
                    // key here.
                    pvs.Add(aDataRow.Table.Columns[i].ColumnName, val);
                }                

                string vals64 = ("[" + JsonConvert.SerializeObject(pvs, Newtonsoft.Json.Formatting.Indented) + "]").ToBase64String();

                // Call the api
                string url = _BaseURL + "/UpdateObject/" + aProjectName + "/" + aObjectName + "/" + "/";


                var content = new MultipartFormDataContent();
                content.Add(new StringContent(vals64), "prompt");

                var response = client.PostAsync(url, content);
                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        try
                        {
                            string[] kresults = JsonConvert.DeserializeObject<string[]>(output);
                            
                            if (kresults.First() != "SUCCESS")
                            {
                                throw new Exception(kresults.First());
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(ex.Message);
                        }
                    }
                }
            }
            
        }

        /// <summary>
        /// Returns the reply's string array as a list, in order; a body that is not a string array
        /// throws with the raw body.
        /// </summary>
        public List<string> GetFunctionParams(string aProjectName, string aObjectName)
        {
            List<string> rs = new List<string>();

            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                // Call the api
                string url = _BaseURL + "/GetFunctionParams/" + aProjectName + "/" + aObjectName + "/" + "/";
                var response = client.GetAsync(url);
                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        try
                        {
                            string[] kresults = JsonConvert.DeserializeObject<string[]>(output);

                            foreach(string param in kresults)
                            {
                                rs.Add(param);
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(output);
                        }
                    }
                }
            }            

            return rs;
        }

        /// <summary>
        /// Joins parameters as "Name=Value,Name=Value" into one path segment; a null aParams sends
        /// an empty segment.
        /// </summary>
        public LantadexFunctionResult ExecuteFunction(string aProjectName, string aObjectName, List<LantadexFunctionParam> aParams)
        {
            LantadexFunctionResult rs = new LantadexFunctionResult();

            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                //Build params string
                string aparams = "";
                // Names and values are not escaped, so a ',' or '=' inside a value changes how the
                // server reads the pairs.
                if (aParams != null)
                {
                    for (int i = 0; i < aParams.Count; i++)
                    {
                        aparams += aParams[i].Name + "=" + aParams[i].Value;
                        if (i < aParams.Count - 1) aparams += ",";
                    }
                }

                // Call the api
                string url = _BaseURL + "/ExecuteFunction/" + aProjectName + "/" + aObjectName + "/" + aparams.Replace("?", ".") + "/" + "/";
                // Every '?' in the parameters is turned into '.' before sending, so none starts a
                // query string: "q=a?b" goes out as "q=a.b". A '/' still splits the segment.
                var response = client.GetAsync(url);
                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        try
                        {
                            // The reply is handled as text: all brackets and double quotes are
                            // removed, so ["MAP:x"] becomes MAP:x. Brackets and quotes inside the
                            // payload are removed as well.
                            string result = output.Replace("[", "").Replace("]", "").Replace("\"", "");

                            //Map
                            if (result.StartsWith("MAP:"))
                            {
                                rs.ResultType = LantadexFunctionResultType.Map;
                                // Splitting on the marker and taking [1] gives the text after it:
                                // "MAP:a" gives "a".
                                rs.Content = result.Split("MAP:")[1];
                            }
                            else if (result.StartsWith("BROWSE:"))
                            {
                                //Open Browser                            
                                rs.ResultType = LantadexFunctionResultType.Browse;
                                rs.Content = result.Split("BROWSE:")[1];
                            }

                            else if (result.StartsWith("DATA:")) //Functions that Return Data
                            {
                                rs.ResultType = LantadexFunctionResultType.Data;
                                // Content holds what FromBase64StringToString returns for the text
                                // after "DATA:".
                                rs.Content = result.Split("DATA:")[1].FromBase64StringToString();

                                // If Content is not a JSON array, ContentObjects becomes an empty
                                // list instead of failing the call, and Content keeps the text.
                                try
                                {
                                    //We can't know how many fields the object has...
                                    rs.ContentObjects = JsonConvert.DeserializeObject<List<object>>(rs.Content);
                                }
                                catch (Exception ex1)
                                {                                
                                    rs.ContentObjects = new List<object>(); //Sets to empty
                                }                                
                            }                            
                            else //Message
                            {
                                // Anything without a known prefix, server error text included,
                                // comes back as a Message with brackets and quotes already
                                // stripped.
                                rs.ResultType = LantadexFunctionResultType.Message;
                                rs.Content = result;
                            }                            
                             
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(output);
                        }
                    }
                }
            }

            return rs;
        }

        /// <summary>
        /// Same as GetFunctionParams, with the button name as an extra path segment.
        /// </summary>
        public List<string> GetCustomButtonParams(string aProjectName, string aObjectName, string aCustomButton)
        {
            List<string> rs = new List<string>();

            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                // Call the api
                string url = _BaseURL + "/GetCustomButtonParams/" + aProjectName + "/" + aObjectName + "/" + aCustomButton + "/" + "/";
                var response = client.GetAsync(url);
                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        try
                        {
                            string[] kresults = JsonConvert.DeserializeObject<string[]>(output);

                            foreach (string param in kresults)
                            {
                                rs.Add(param);
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(output);
                        }
                    }
                }
            }

            return rs;
        }

        /// <summary>
        /// Unlike ExecuteFunction, aParams must not be null, since its Count is read, and '?' is
        /// not replaced.
        /// </summary>
        public LantadexFunctionResult ExecuteCustomButton(string aProjectName, string aObjectName, object aCurrentObject, string aCustomButton, List<LantadexFunctionParam> aParams)
        {
            LantadexFunctionResult rs = new LantadexFunctionResult();

            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                //Build params string
                string aparams = "";
                // Pairs are joined as in ExecuteFunction, with the same lack of escaping.
                for (int i = 0; i < aParams.Count; i++)
                {
                    aparams += aParams[i].Name + "=" + aParams[i].Value;
                    if (i < aParams.Count - 1) aparams += ",";
                }

                //Serialize current Row
                string val64 = JsonConvert.SerializeObject(aCurrentObject).ToBase64String();

                // Call the api
                string url = _BaseURL + "/ExecuteCustomButton/" + aProjectName + "/" + aObjectName + "/" + val64 + "/" + aCustomButton + "/" + aparams + "/" + "/";
                // aCurrentObject is serialized with Json.NET and passed through ToBase64String
                // into its own segment ahead of the button name, so the URL grows with the size of
                // the object.
                var response = client.GetAsync(url);
                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        try 
                        {
                            string result = output.Replace("[", "").Replace("]", "").Replace("\"", "");

                            //Map
                            if (result.StartsWith("MAP:"))
                            {                                
                                rs.ResultType = LantadexFunctionResultType.Map;
                                rs.Content = result.Split("MAP:")[1];
                            }
                            else if (result.StartsWith("BROWSE:"))
                            {
                                //Open Browser                            
                                rs.ResultType = LantadexFunctionResultType.Browse;
                                rs.Content = result.Split("BROWSE:")[1];
                            }

                            else if(result.StartsWith("DATA:")) //Functions that Return Data
                            {
                                rs.ResultType = LantadexFunctionResultType.Data;
                                rs.Content = result.Split("DATA:")[1].FromBase64StringToString();
                                // The DATA text is parsed only to confirm it is JSON. The result
                                // is discarded and ContentObjects is not set, so invalid JSON
                                // fails the whole call with the raw body.
                                JsonConvert.DeserializeObject<object>(rs.Content);
                            }                            
                            else //Message
                            {
                                rs.ResultType = LantadexFunctionResultType.Message;
                                rs.Content = result;
                            }
                            
                            
                                                                                   
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(output);
                        }
                    }
                }
            }

            return rs;
        }


        /// <summary>
        /// Needs the AiTranscription flag. aOpenAiKey is the argument, not the stored key, and it
        /// goes raw into the path.
        /// </summary>
        public string GetAudioScript(MemoryStream aFile, string aOpenAiKey = "")
        {
            string rs = "";
            // As in the other AI methods, the flag comes from a separate GetUserInfo request made
            // on every call.
            LantadexUserInfo ui = GetUserInfo(_Username, _Password);
            if (!ui.AiTranscription)
            {
                throw new Exception("No permission to use AiTranscription services");
            }

            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                // Call the api
                string url = _BaseURL + "/GetAudioScript/" + aOpenAiKey + "/" + "/";

                var content = new MultipartFormDataContent();

                using (var fileToSave = new FileStream("lantadex.mp4", FileMode.OpenOrCreate))
                {
                    fileToSave.Write(aFile.ToArray());
                    fileToSave.Flush();
                    fileToSave.Close();
                }
                
                // ToArray copies the whole buffer regardless of Position, so the caller does not
                // need to rewind the stream.
                content.Add(new ByteArrayContent(aFile.ToArray()), "file", "lantadex.mp4");

                var response = client.PostAsync(url, content);
                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        try
                        {
                            string[] kresults = JsonConvert.DeserializeObject<string[]>(output);
                            // An empty array returns "", unlike the AiReport methods, which throw
                            // when the array is empty.
                            if (kresults.Count() > 0)
                            {
                                string result = kresults.First();
                                result = result.FromBase64StringToString();

                                if (result.StartsWith("ERROR:"))
                                {
                                    throw new Exception(result);
                                }

                                rs = result; 
                            }
                        }
                        catch (Exception ex)
                        {
                            // Only the message is kept, so an "ERROR:" text from the server
                            // reaches the caller unchanged.
                            throw new Exception(ex.Message);
                        }
                    }
                }
            }

            return rs;
        }

        /// <summary>
        /// Same flow as GetAudioScript, gated on AiScanner. aTemplate goes raw into the path, and
        /// the file is posted under the name "lantadex.jpg".
        /// </summary>
        public string GetImageAsJson(MemoryStream aFile, string aProjectName, string aTemplate, string aOpenAiKey = "")
        {
            string rs = "";
            LantadexUserInfo ui = GetUserInfo(_Username, _Password);
            if (!ui.AiScanner)
            {
                throw new Exception("No permission to use AiScanner services");
            }

            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                // Call the api
                string url = _BaseURL + "/GetImageAsJson/" + aProjectName + "/" + aTemplate + "/" + aOpenAiKey + "/" + "/";

                var content = new MultipartFormDataContent();

                using (var fileToSave = new FileStream("lantadex.jpg", FileMode.OpenOrCreate))
                {
                    fileToSave.Write(aFile.ToArray());
                    fileToSave.Flush();
                    fileToSave.Close();
                }

                content.Add(new ByteArrayContent(aFile.ToArray()), "file", "lantadex.jpg");

                var response = client.PostAsync(url, content);
                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        try
                        {
                            string[] kresults = JsonConvert.DeserializeObject<string[]>(output);
                            if (kresults.Count() > 0)
                            {
                                string result = kresults.First();
                                result = result.FromBase64StringToString();

                                if (result.StartsWith("ERROR:"))
                                {
                                    throw new Exception(result);
                                }

                                rs = result;
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(ex.Message);
                        }
                    }
                }
            }

            return rs;
        }

        /// <summary>
        /// Like GetImageAsJson, but aTemplate is passed through ToBase64String before it goes into
        /// the path.
        /// </summary>
        public string GetPdfAsJson(MemoryStream aFile, string aProjectName, string aTemplate, string aOpenAiKey = "")
        {
            string rs = "";
            LantadexUserInfo ui = GetUserInfo(_Username, _Password);
            if (!ui.AiScanner)
            {
                throw new Exception("No permission to use AiScanner services");
            }

            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                // Call the api
                string url = _BaseURL + "/GetPdfAsJson/" + aProjectName + "/" + aTemplate.ToBase64String() + "/" + aOpenAiKey + "/" + "/";

                var content = new MultipartFormDataContent();

                using (var fileToSave = new FileStream("lantadex.pdf", FileMode.OpenOrCreate))
                {
                    fileToSave.Write(aFile.ToArray());
                    fileToSave.Flush();
                    fileToSave.Close();
                }

                content.Add(new ByteArrayContent(aFile.ToArray()), "file", "lantadex.pdf");

                var response = client.PostAsync(url, content);
                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        try
                        {
                            string[] kresults = JsonConvert.DeserializeObject<string[]>(output);
                            if (kresults.Count() > 0)
                            {                                
                                string result = kresults.First();

                                // Here "ERROR:" is looked for in the entry before
                                // FromBase64StringToString is applied, whereas the audio and image
                                // methods test the converted text.
                                if(result.StartsWith("ERROR:"))
                                {
                                    throw new Exception(result);
                                }

                                result = result.FromBase64StringToString();
                                
                                rs = result;
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(ex.Message);
                        }
                    }
                }
            }

            return rs;
        }

        /// <summary>
        /// Needs AiAssistant, and DALLE also needs AiImages. The prompt travels escaped in the URL
        /// path. An enum value not listed sends an empty engine segment.
        /// </summary>
        public string CallOpenAi(string aPrompt, LantadexOpenAiEngine aiEngine, string aOpenAiKey = "")
        {
            string rs = "";
            LantadexUserInfo ui = GetUserInfo(_Username, _Password);
            if (!ui.AiAssistant)
            {
                throw new Exception("No permission to use AiAssistant services");
            }

            using (var client = new HttpClient())
            {
                // Authenticate: username & password in headers
                Authenticate(client);

                // Only the three listed engines get a name; the DALLE case also checks AiImages,
                // after AiAssistant has already passed.
                string aiSource = "";
                switch(aiEngine)
                {
                    case LantadexOpenAiEngine.Davinci:
                        aiSource = "davinci";
                        break;
                    case LantadexOpenAiEngine.GPT:
                        aiSource = "gpt";
                        break;
                    case LantadexOpenAiEngine.DALLE:
                        aiSource = "dalle";
                        if(!ui.AiImages) throw new Exception("No permission to use AiImage services");
                        break;
                }

                // Call the api
                string url = _BaseURL + "/CallOpenAi/" + Uri.EscapeDataString(aPrompt) + "/" + aOpenAiKey + "/" + aiSource + "/" + "/";
                var response = client.GetAsync(url);
                using (Stream stream = response.Result.Content.ReadAsStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string output = reader.ReadToEnd();

                        try
                        {
                            string[] kresults = JsonConvert.DeserializeObject<string[]>(output);
                            if (kresults.Count() > 0)
                            {
                                string result = kresults.First();
                                result = result.FromBase64StringToString();

                                if (result.StartsWith("ERROR:"))
                                {
                                    throw new Exception(result);
                                }

                                rs = result;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Unlike the other AI methods, failures here, an "ERROR:" result
                            // included, are rethrown with the raw body as message rather than the
                            // inner text.
                            throw new Exception(output);
                        }
                    }
                }
            }

            return rs;
        }
    }
}
