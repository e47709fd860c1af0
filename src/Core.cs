/*
 * Runs a local HTTP service that lets an outside client create calculation objects in TFlex DOCs
 * and move their files in and out. MainCore opens a server connection, finds a named macro, keeps
 * it and its context in static fields, then serves requests on fixed localhost prefixes until a
 * stop request arrives. Each request branch calls a helper that runs one macro entry point through
 * RunMethodInMacro, so the macro and its context must be set before any helper runs. A failed
 * request gets a 500 reply while the loop keeps serving, and a setup failure returns -1.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using TFlex.DOCs.Model.References.Macros;
using TFlex.DOCs.Model;
using TFlex.DOCs.Model.Macros;
using System.Net;
using System.Text;
using TFlex.DOCs.Common;

public class Core
{
    /// <summary>
    /// Set by MainCore and read by RunMethodInMacro; being static, all Core instances share the
    /// same macro and context.
    /// </summary>
    private static Macro _macro;
    private static MacroContext _macroContext;

    public int MainCore()
    {
        using (ServerConnection connection = ServerConnection.Open())
        {
            // A null connection and a connection that is not live both end here with -1, before
            // any macro lookup.
            if (connection?.IsConnected != true)
            {
                return -1;
            }

            connection.ConnectionLost += ServerConnectionLost;

            try
            {
                // The macro is looked up by its exact name, and without it none of the request
                // handlers can work, so startup stops.
                _macro = connection.References.Macros.Find("Интеграция с Engee 1D Lite");

                if (_macro == null)
                {
                    return -1;
                }

                _macroContext = new MacroContext(connection);

                if (_macroContext == null)
                {
                    return -1;
                }

                // создаем HttpListener
                HttpListener listener = new HttpListener();
                // устанавливаем префиксы и начинаем прослушивание порта,
                // по которому будут приходить запросы
                string host = "localhost";
                Int16 port = 8735;
                string adress = String.Format("http://{0}:{1}/api/v1", host, port); 
                string api_method_name_start_server = adress + "/start_server/";
                string api_method_name_stop_server = adress + "/stop_server/";
                string api_method_name_new_calculation = adress + "/new_calculation/";
                string api_method_name_set_settings = adress + "/set_settings/";
                string api_method_name_upload_files = adress + "/files/upload_files/";
                string api_method_name_download_files = adress + "/files/download_files/";
                // Each prefix ends in a slash, as HttpListener requires when registering prefixes;
                // only URLs under these six paths reach the loop.
                List<string> all_api_method_names = new List<string> { api_method_name_start_server, api_method_name_stop_server, 
                                                                        api_method_name_set_settings, api_method_name_new_calculation, 
                                                                        api_method_name_upload_files, api_method_name_download_files };
                for (int i = 0; i < all_api_method_names.Count(); i++)
                {
                    listener.Prefixes.Add(all_api_method_names[i]);
                }
                listener.Start();

                // в бесконечном цикле получаем
                // приходящие запросы
                while (true)
                {
                    // Blocks until one request arrives, so requests are handled strictly one at a
                    // time on this thread.
                    HttpListenerContext context = listener.GetContext();
                    // получает ответ
                    HttpListenerResponse response = context.Response;
                    try
                    {
                        string url_ = context.Request.Url.ToString() + "/";

                        string url = url_.Substring(0, url_.Length - 1);
                        // The other routes drop the trailing slash and use Contains on url, so
                        // they accept query strings, e.g. .../new_calculation?name=A&denotation=B.
                        string api_method_name_download_files_ = api_method_name_download_files.Substring(0, api_method_name_download_files.Length - 1);
                        string api_method_name_upload_files_ = api_method_name_upload_files.Substring(0, api_method_name_upload_files.Length - 1);
                        string api_method_name_new_calculation_ = api_method_name_new_calculation.Substring(0, api_method_name_new_calculation.Length - 1);
                        // These are the defaults for a successful reply; the catch below overrides
                        // them with 500 when any handler throws.
                        response.StatusDescription = "Status OK";
                        response.Headers.Set("Content-Type", "text/plain");

                        if (url_ == api_method_name_start_server)
                        {
                            string responseString_sucess_start = "Successfull start server!";
                            var sucess_start = Encoding.UTF8.GetBytes(responseString_sucess_start);
                            response.ContentLength64 = sucess_start.Length;
                            Stream output = response.OutputStream;
                            output.Write(sucess_start, 0, sucess_start.Length);
                        }
                        if (url_ == api_method_name_stop_server)
                        {
                            string responseString_sucess_stop = "Successfull stop server!";
                            var sucess_stop = Encoding.UTF8.GetBytes(responseString_sucess_stop);
                            response.ContentLength64 = sucess_stop.Length;
                            Stream output = response.OutputStream;
                            output.Write(sucess_stop, 0, sucess_stop.Length);
                            // Leaving the loop still runs finally, so the stop reply is sent
                            // before the listener is stopped and MainCore returns 0.
                            break;
                        }
                        if (url.Contains(api_method_name_download_files_))
                        {
                            string calc_name_url = context.Request.QueryString.Get("calculation_name");
                            string[] tflex_files_paths = download_files_from_calculation(calc_name_url);
                            // Keyed by bare file name, so when two paths share a name the later
                            // one wins. The reply is a JSON object mapping name to full path, or
                            // {} when nothing is found.
                            Dictionary<string, string> files_name_and_path = new Dictionary<string, string>();

                            foreach (var tflex_files_path in tflex_files_paths)
                            {
                                FileInfo fileInfo = new FileInfo(tflex_files_path);
                                string file_name = fileInfo.Name;
                                files_name_and_path[file_name] = tflex_files_path;
                            }

                            string filesJson = JsonConvert.SerializeObject(files_name_and_path);
                            var bytes = Encoding.UTF8.GetBytes(filesJson);
                            response.ContentLength64 = bytes.Length;
                            Stream output = response.OutputStream;
                            output.Write(bytes, 0, bytes.Length);
                        }
                        if (url.Contains(api_method_name_upload_files_))
                        {
                            string responseString_successfull_upload = "Successfull upload files to TFlex DOCs";
                            var successfull_upload = Encoding.UTF8.GetBytes(responseString_successfull_upload);
                            response.ContentLength64 = successfull_upload.Length;
                            string data = context.Request.QueryString.Get("data");
                            string calc_name_url = context.Request.QueryString.Get("calculation_name");
                            // Drops the first two characters and the last one before parsing: a
                            // 10-character value keeps the 7 characters from index 2 to 8. A
                            // missing data parameter leaves data null, and the resulting exception
                            // yields a 500.
                            string input = data.Substring(2, data.Length - 3);

                            // The JSON must map file names to byte arrays, which Json.NET reads
                            // from base64 strings.
                            Dictionary<string, byte[]> dict = JsonConvert.DeserializeObject<Dictionary<string, byte[]>>(input);

                            string[] pathArray = new string[dict.Count];
                            int i = 0;

                            // Files are written to the parent of the working directory, including
                            // the trailing separator; e.g. working directory C:\app\bin gives base
                            // C:\app\.
                            string expectedFolder = Directory.GetParent(Directory.GetCurrentDirectory())?.ToString() + Path.DirectorySeparatorChar;
                            string baseFolder = Path.GetFullPath(expectedFolder);
                            foreach (var key in dict.Keys)
                            {
                                string filePath = Path.GetFullPath(Path.Combine(baseFolder, key));
                                // Keys that resolve outside the base, or to the base itself, are
                                // skipped: a.txt becomes C:\app\a.txt and is written, while ..\x
                                // resolves to C:\x and is dropped.
                                if (!filePath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase) || filePath.Length == baseFolder.Length)
                                {
                                    continue;
                                }
                                File.WriteAllBytes(filePath, dict[key]);
                                pathArray[i++] = filePath;
                            }
                            // pathArray was sized for every key, but i counts only files actually
                            // written; the resize trims the unused slots so no nulls go to the
                            // macro.
                            Array.Resize(ref pathArray, i);

                            // A failed attach throws so the client gets 500 instead of the success
                            // text; files already written stay on disk.
                            if (upload_files_to_calculation(pathArray, calc_name_url) != 0)
                            {
                                throw new InvalidOperationException("Files are not attached to calculation " + calc_name_url);
                            }

                            Stream output = response.OutputStream;
                            output.Write(successfull_upload, 0, successfull_upload.Length);
                        }
                        if (url.Contains(api_method_name_new_calculation_))
                        {
                            string responseString_successfull_creating = "Successfull created new calculation!";
                            var successfull_creating = Encoding.UTF8.GetBytes(responseString_successfull_creating);
                            response.ContentLength64 = successfull_creating.Length;

                            string project_name_url = context.Request.QueryString.Get("name");
                            string project_denotation_url = context.Request.QueryString.Get("denotation");

                            // name and denotation come straight from the query and are null when
                            // absent; the macro decides what it accepts.
                            if (create_new_calculation(project_name_url, project_denotation_url) != 0)
                            {
                                throw new InvalidOperationException("Calculation " + project_name_url + " is not created");
                            }

                            Stream output = response.OutputStream;
                            output.Write(successfull_creating, 0, successfull_creating.Length);
                        }
                    }
                    catch (Exception)
                    {
                        // запрос не выполнен: отвечаем ошибкой и продолжаем слушать
                        response.StatusCode = (int)HttpStatusCode.InternalServerError;
                        response.StatusDescription = "Internal Server Error";
                        response.ContentLength64 = 0;
                    }
                    finally
                    {
                        // Closing the response in finally sends it on both the success and error
                        // paths and frees the request before the next GetContext.
                        response.Close();
                    }
                }
                // закрываем слушателя
                listener.Stop();
                listener.Close();
                return 0;
            }
            catch (Exception)
            {
                // Errors outside a single request's handling, such as a failed listener start or a
                // GetContext failure, end MainCore with -1.
                return -1;
            }
            finally
            {
                // The connection is closed on every exit path, including the -1 returns inside
                // this try.
                connection.Close();
            }
        }
    }

    /// <summary>
    /// Scans the Guid-to-name map from the macro for calculations whose name equals
    /// calculation_name and returns the file paths of the first match that has any, since several
    /// calculations may share a name. Returns an empty array when none match or none have files.
    /// </summary>
    public string[] download_files_from_calculation(string calculation_name)
    {
        string[] emptyPath = new string[] { };
        Dictionary<Guid, string> calculations_name_on_ID = RunMethodInMacro<Dictionary<Guid, string>>("GetAllCalculations");
        // A null map from the macro throws here, which the request loop turns into a 500.
        if (calculations_name_on_ID.Count == 0) 
        {
            return emptyPath;
        }

        Guid CalculationsID = Guid.Empty;

        foreach (KeyValuePair<Guid, string> element in calculations_name_on_ID)
        {
            if (element.Value == calculation_name)
            {
                CalculationsID = element.Key;
                string[] paths = RunMethodInMacro<string[]>("GetAllInitialFiles", CalculationsID);
                if (!paths.IsEmpty())
                {
                    return paths;
                }
            }
        }
        return new string[] { };
    }

    /// <summary>
    /// Returns 0 when the macro reports a successful attach, and -1 when it reports failure or
    /// returns no calculations.
    /// </summary>
    public int upload_files_to_calculation(string[] files, string calculation_name)
    {
        Dictionary<Guid, string> calculations_name_on_ID = RunMethodInMacro<Dictionary<Guid, string>>("GetAllCalculations");

        if (calculations_name_on_ID == null) 
        {
            return -1;
        }
        if (calculations_name_on_ID.Count == 0)
        {
            return -1;
        }

        Guid CalculationsID = Guid.Empty;

        // There is no break, so with duplicate names the last match wins; with no match the id
        // stays Guid.Empty and is still passed to the macro.
        foreach (var element in calculations_name_on_ID)
        {
            if (element.Value == calculation_name)
            {
                CalculationsID = element.Key;
            }
        }

        (bool AttachSucceded, string errorMessage) return_value = RunMethodInMacro<(bool AttachSucceded, string errorMessage)>
                                        ("AttachResultsToCalculationsObject", CalculationsID, files);
        // Only the success flag decides the result; the error message from the macro is not
        // returned to the caller.
        bool AttachSucced = return_value.AttachSucceded;

        if (AttachSucced)
        {
            return 0;                                                                            
        }
        else
        {
            return -1;
        }
    }

    /// <summary>
    /// Success is judged only by the macro returning a non-empty Guid for the new object: 0 means
    /// created, -1 otherwise.
    /// </summary>
    private int create_new_calculation(string name, string denotation)
    {
        (Guid CalculationsID, string ErrorMessage) return_value = RunMethodInMacro<(Guid, string)>
                                                           ("CreateNewCalculationsObject", name, denotation);
        Guid CalculationsID = return_value.CalculationsID;
        if (CalculationsID != Guid.Empty)
        {
            return 0;
        }
        else
        {
            return -1;
        }
    }

    // Метод запуска макросов из TFlex DOCs
    private T RunMethodInMacro<T>(string entryPoint, params object[] parameters)
    {
        // The macro result is cast to T, so a macro returning another type, such as a tuple with
        // different element types, throws InvalidCastException.
        return (T)_macro.Run(_macroContext, entryPoint, parameters);
    }

    private static void ServerConnectionLost(object sender, ConnectionLostEventArgs connectionLostEventArgs)
    {
    }
}
