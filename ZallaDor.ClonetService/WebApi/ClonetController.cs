/*
 * Serves the ClonetConsole web page, its static resources and a JSON API for controlling and
 * configuring the service. Page and resource files are read from the WebApi folder under the
 * application base directory. Control, state and settings actions delegate to the shared
 * ClonetWorker.SelfReference instance. Most actions serialize their result to a string with
 * camel-case names and return that string through Ok, so a JSON client receives a JSON-encoded
 * string that it must parse a second time. Errors are mostly caught and turned into a Success flag
 * with a message, or into null or empty data. SaveSettings and ExecuteApplication answer 403 to
 * any request that is not local.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using ZallaDor.ClonetService.WebApi.models;
using Newtonsoft.Json;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Net;
using NLog;
using System.Diagnostics;
using Newtonsoft.Json.Serialization;
using System.Reflection;

namespace ZallaDor.ClonetService.WebApi
{
    public class ClonetController : ApiController
    {
        /// <summary>
        /// Base directory of the AppDomain, the root for every file path below.
        /// </summary>
        private readonly string ApplicationDirectory = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Hlavní stránka
        /// </summary>
        [HttpGet]
        public HttpResponseMessage Index()
        {
            // The page is read from disk on every request, so edits show up without a restart.
            // Forward slashes are turned into backslashes to give a Windows-style path. If the
            // file is missing, ReadAllText throws and the exception leaves the action uncaught.
            string fileText = File.ReadAllText(Path.Combine(ApplicationDirectory, "WebApi/views/Index.html").Replace("/", "\\"));

            HttpResponseMessage responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
            responseMessage.Content = new StringContent(fileText, System.Text.Encoding.UTF8, "text/html");
            // These settings produce no-cache, max-stale, proxy-revalidate and max-age=0, and no
            // public directive, so browsers fetch the page again each time.
            responseMessage.Headers.CacheControl = new CacheControlHeaderValue();
            responseMessage.Headers.CacheControl.NoCache = true;
            responseMessage.Headers.CacheControl.MaxStale = true;
            responseMessage.Headers.CacheControl.ProxyRevalidate = true;
            responseMessage.Headers.CacheControl.Public = false;
            responseMessage.Headers.CacheControl.MaxAge = new TimeSpan(0, 0, 0);

            return responseMessage;
        }

        /// <summary>
        /// Odešle požadovaný soubor z podadresáře "res" 
        /// </summary>
        /// <param name="resourcePath"></param>
        [HttpGet]
        public HttpResponseMessage Resources([FromUri]string resourcePath)
        {
            // resourcePath is the rest of the URL after "res/", captured by the catch-all route.
            return GetResource(resourcePath);
        }

        /// <summary>
        /// Works in three steps: it picks a media type from the extension, it checks that the
        /// resolved path stays inside the WebApi folder, and it reads the file. A missing file
        /// keeps the default 404, an unknown extension gives 501, and an exception gives 500.
        /// </summary>
        private HttpResponseMessage GetResource(string resourcePath)
        {

            // GetFullPath normalizes the folder path so it can be compared as a prefix with the
            // resolved resource path.
            string webApiPath = Path.GetFullPath(Path.Combine(ApplicationDirectory, "WebApi"));
            // GetFullPath collapses ".." segments. For example, "../x.js" resolves to the base
            // directory itself, outside WebApi, and then fails the prefix check. A rooted
            // resourcePath makes Combine drop webApiPath, and that path also fails the check.
            string fullResourcePath = Path.GetFullPath(Path.Combine(webApiPath, resourcePath.Replace("\\", "/")));

            // 404 is the result unless the file is found and read.
            HttpResponseMessage responseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);

            try
            {
                // The extension is the text after the last dot, and the match is case-sensitive.
                // "css/site.min.css" gives "css". "Logo.PNG" gives "PNG", and a name with no dot
                // yields the whole path; both fall to 501.
                string[] filePartsPath = resourcePath.Split('.');
                string filePart = filePartsPath.Last();
                string mediaType = "";
                switch (filePart)
                {
                    case "html":
                        mediaType = "text/html";
                        break;
                    case "css":
                        mediaType = "text/css";
                        break;
                    case "map":
                    case "json":
                        mediaType = "application/json";
                        break;
                    case "js":
                        mediaType = "application/javascript";
                        break;
                    case "jpg":
                        mediaType = "image/jpg";
                        break;
                    case "png":
                        mediaType = "image/png";
                        break;
                    case "gif":
                        mediaType = "image/gif";
                        break;
                    case "eot":
                        mediaType = "application/vnd.ms-fontobject";
                        break;
                    case "svg":
                        mediaType = "image/svg+xml";
                        break;
                    case "ttf":
                        mediaType = "application/x-font-ttf";
                        break;
                    case "woff":
                        mediaType = "application/x-font-woff";
                        break;
                    default:
                        // An unsupported extension returns before the file system is touched.
                        responseMessage.StatusCode = HttpStatusCode.NotImplemented;
                        return responseMessage;
                }

                // Only files inside the WebApi folder are sent.
                if (fullResourcePath.StartsWith(webApiPath + Path.DirectorySeparatorChar) && File.Exists(fullResourcePath))
                {
                    // The whole file is read into memory. The separator appended in the prefix
                    // check keeps a sibling folder such as "WebApi2" from passing as being inside
                    // "WebApi".
                    byte[] fileData = File.ReadAllBytes(fullResourcePath);
                    responseMessage.StatusCode = HttpStatusCode.OK;
                    responseMessage.Content = new ByteArrayContent(fileData);
                    responseMessage.Content.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
                }
            }
            catch (Exception ex)
            {
                // I/O or other failures return the full exception text as the body, labelled
                // text/html.
                responseMessage.StatusCode = HttpStatusCode.InternalServerError;
                responseMessage.Content = new StringContent(ex.ToString(), System.Text.Encoding.UTF8, "text/html");
            }

            return responseMessage;
        }

        /// <summary>
        /// Zastaví zpracování požadavků z ClonetConsole
        /// </summary>
        [HttpPost]
        public IHttpActionResult Stop()
        {
            // After stopping, the action returns the current state so the console can refresh in a
            // single round trip; Start and Transfer do the same.
            ClonetWorker.SelfReference.StopTransfers();

            return GetServiceState();
        }

        /// <summary>
        /// Spustí zpracování požadavků z ClonetConsole
        /// </summary>
        [HttpPost]
        public IHttpActionResult Start()
        {
            ClonetWorker.SelfReference.StartTransfers();

            return GetServiceState();
        }

        /// <summary>
        /// Spustí zpracování požadavků z ClonetConsole okamžitě
        /// </summary>
        [HttpPost]
        public IHttpActionResult Transfer()
        {
            ClonetWorker.SelfReference.TransferNow();

            return GetServiceState();
        }

        /// <summary>
        /// Odešle aktuální stav modulu Clonet v aplikaci ClonetConsole
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetServiceState()
        {
            // Stays null if reading the module state throws; it is then serialized as "null" and
            // still returned with 200.
            CommunicationModule serviceState = null;

            try
            {
                serviceState = ClonetWorker.SelfReference.CommunicationModule;
            }
            catch (Exception)
            {
            }

            var jsonSettings = new JsonSerializerSettings();
            jsonSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            // Camel-case names match the property names the console script expects, for example
            // "autoStart".
            string serviceStateString = JsonConvert.SerializeObject(serviceState, typeof(CommunicationModule), jsonSettings);

            return Ok(serviceStateString);
        }

        /// <summary>
        /// Odešle data nastavení modulu Clonet v aplikaci ClonetConsole
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetSettings()
        {
            ClonetWorker._Logger.Trace("ClonetController.GetSettings()");
            SettingsData serviceConfig = null;

            try
            {
                // A failure is only traced, and the client receives "null" settings with status
                // 200.
                serviceConfig = ClonetWorker.SelfReference.ServerConfig;
            }
            catch (Exception ex)
            {
                ClonetWorker._Logger.Trace(String.Format("Při načítání nastavení z konfiguračního souboru došlo k následující chybě: {0}", ex.ToString()));
            }

            var jsonSettings = new JsonSerializerSettings();
            jsonSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            string settingsString = JsonConvert.SerializeObject(serviceConfig, typeof(SettingsData), jsonSettings);

            return Ok(settingsString);
        }

        /// <summary>
        /// Uloží data nastavení modulu Clonet v aplikaci ClonetConsole; jen na žádost z tohoto počítače,
        /// neboť nastavení určuje programy spouštěné před a po přenosu
        /// </summary>
        [HttpPost]
        public System.Web.Http.Results.JsonResult<JsonResponseData> SaveSettings([FromBody] SettingsData data)
        {
            // Checked before anything is written. A remote caller gets 403 and the settings stay
            // unchanged.
            if (!Request.IsLocal())
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }
            // Success is assumed first and overwritten if saving throws. The client gets
            // ex.Message only, while the log gets the full exception.
            JsonResponseData responseData = new JsonResponseData();
            responseData.Success = true;
            responseData.ResponseMessage = "Success";

            try
            {
                ClonetWorker.SelfReference.SaveSettingsData(data);
            }
            catch (Exception ex)
            {
                responseData.Success = false;
                responseData.ResponseMessage = String.Format("Při ukládání nastavení do konfiguračního souboru došlo k následující chybě: {0}", ex.Message);

                ClonetWorker._Logger.Trace(String.Format("Při ukládání nastavení do konfiguračního souboru došlo k následující chybě: {0}", ex.ToString()));
            }

            // Unlike the other actions, this returns the object itself as JSON with default
            // serializer settings, so property names keep their declared casing instead of camel
            // case.
            return Json<JsonResponseData>(responseData);

        }

        /// <summary>
        /// Ověří, zda zadaný soubor existuje
        /// </summary>
        [HttpPost]
        public IHttpActionResult ValidateLocalFilePath([FromBody] RequestData data)
        {
            JsonResponseData responseData = new JsonResponseData();
            // File.Exists returns false for a null, empty or invalid path instead of throwing.
            responseData.Success = File.Exists(data.FilePath);

            var jsonSettings = new JsonSerializerSettings();
            jsonSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            string responseDataString = JsonConvert.SerializeObject(responseData, responseData.GetType(), jsonSettings);

            return Ok(responseDataString);
        }

        /// <summary>
        /// Ověří, zda zadaný adresář existuje
        /// </summary>
        [HttpPost]
        public IHttpActionResult ValidateLocalDirectoryPath([FromBody] RequestData data)
        {
            JsonResponseData responseData = new JsonResponseData();
            // Directory.Exists also returns false for a null, empty or invalid path instead of
            // throwing.
            responseData.Success = Directory.Exists(data.DirectoryPath);

            var jsonSettings = new JsonSerializerSettings();
            jsonSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            string responseDataString = JsonConvert.SerializeObject(responseData, responseData.GetType(), jsonSettings);

            return Ok(responseDataString);
        }

        /// <summary>
        /// Spustí zadanou aplikaci; jen na žádost z tohoto počítače
        /// </summary>
        [HttpPost]
        public IHttpActionResult ExecuteApplication([FromBody] RequestData data)
        {
            // Starting programs is limited to local requests; everyone else gets 403.
            if (!Request.IsLocal())
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }
            JsonResponseData responseData = new JsonResponseData();
            // The process is started only if the file exists; otherwise a "not found" message is
            // returned.
            responseData.Success = File.Exists(data.FilePath);

            if (responseData.Success)
            {
                try
                {
                    // The process is started and not awaited, and it runs under the service's
                    // account. Any start error is reported back with Success false.
                    Process.Start(data.FilePath);
                }
                catch (Exception ex)
                {
                    responseData.Success = false;
                    responseData.ResponseMessage = String.Format("{0}", ex.Message);
                    ClonetWorker._Logger.Trace(ex.ToString());
                }
            }
            else
            {
                responseData.ResponseMessage = String.Format("Soubor \"{0}\" nebyl nalezen.", data.FilePath);
                ClonetWorker._Logger.Trace(responseData.ResponseMessage);
            }

            var jsonSettings = new JsonSerializerSettings();
            jsonSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            string responseDataString = JsonConvert.SerializeObject(responseData, responseData.GetType(), jsonSettings);

            return Ok(responseDataString);
        }

        /// <summary>
        /// Odešle data adresáře
        /// </summary>
        [HttpPost]
        public IHttpActionResult GetDirectoryData([FromBody] RequestData data)
        {
            JsonResponseData responseData = new JsonResponseData();
            responseData.Success = true;

            try
            {
                // An empty path means the root level: the list of drives. FoldersOnly must have a
                // value; if it is null, .Value throws and the outer catch reports Success false.
                if (String.IsNullOrEmpty(data.DirectoryPath))
                {
                    responseData.ResponseData = ClonetWorker.GetDrivesData(data.FoldersOnly.Value);
                }
                else
                {
                    // With WholeTree, the tree is rebuilt from the drives down to the requested
                    // folder, so the console can show that folder expanded in place.
                    if (data.WholeTree.HasValue && data.WholeTree.Value)
                    {
                        try
                        {
                            // The path is lowercased and split into segments. For example,
                            // "C:\Data\In" becomes ["c:", "data", "in"].
                            string[] folders = data.DirectoryPath.ToLower().Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

                            responseData.ResponseData = ClonetWorker.GetDrivesData(data.FoldersOnly.Value);

                            // The first segment is matched against each drive path with its
                            // trailing backslash removed, ignoring case. So the drive "C:\"
                            // compares as "C:" and matches "c:".
                            DriveTreeNode driveRoot = ((DriveTreeNode)responseData.ResponseData).Children.Where(m => String.Equals(m.Path.TrimEnd('\\'), folders[0], StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();

                            // For each further segment, the loop steps into the child whose label
                            // matches, marks it selected when its path equals the original
                            // unlowered request exactly, and loads its children so the next
                            // segment can be found.
                            foreach (var folder in folders.Skip(1))
                            {
                                // If no child matches, FirstOrDefault gives null and the next line
                                // throws. The inner catch then falls back to the plain drive list.
                                driveRoot = driveRoot.Children.Where(m => String.Equals(m.Label, folder, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
                                driveRoot.Selected = driveRoot.Path == data.DirectoryPath;

                                driveRoot.Children = ClonetWorker.GetDirectoryContent(driveRoot.Path, data.FoldersOnly.Value, false, 0);
                            }
                        }
                        catch (Exception ex)
                        {
                            // On a failed walk the client still gets Success true, but with only
                            // the drive list.
                            responseData.ResponseData = ClonetWorker.GetDrivesData(data.FoldersOnly.Value);
                            ClonetWorker._Logger.Trace(ex.ToString());
                        }
                    }
                    else
                    {
                        // Without WholeTree, only the requested folder's own content is returned.
                        responseData.ResponseData = ClonetWorker.GetDirectoryContent(data.DirectoryPath, data.FoldersOnly.Value, false, 0);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure not handled above is reported with Success false and the exception
                // message.
                responseData.Success = false;
                responseData.ResponseMessage = ex.Message;

                ClonetWorker._Logger.Trace(ex.ToString);
            }

            var jsonSettings = new JsonSerializerSettings();
            jsonSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            string responseDataString = JsonConvert.SerializeObject(responseData, responseData.GetType(), jsonSettings);

            return Ok(responseDataString);
        }

        /// <summary>
        /// Zašle na zadanou emailovou adresu testovací zprávu
        /// </summary>
        [HttpPost]
        public IHttpActionResult SendTestEmail([FromBody] RequestData data)
        {
            JsonResponseData responseData = new JsonResponseData();
            responseData.Success = true;

            try
            {
                // Any failure in sending is reported back with Success false and its message.
                ClonetWorker.SelfReference.SendTestEmail(data.EmailAddress);
            }
            catch (Exception ex)
            {
                responseData.Success = false;
                responseData.ResponseMessage = ex.Message;
            }

            var jsonSettings = new JsonSerializerSettings();
            jsonSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            string responseDataString = JsonConvert.SerializeObject(responseData, responseData.GetType(), jsonSettings);

            return Ok(responseDataString);
        }

        /// <summary>
        /// Odešle požadovanou stránku přehledu přenosů
        /// </summary>
        [HttpPost]
        public IHttpActionResult GetTransmissionsPage([FromBody] TransmissionRequestData data)
        {
            // If fetching fails, the client gets an empty page with totalDataCount 0 instead of an
            // error.
            List<TransmissionInfo> transmissionPage = null;
            int totalDataCount = 0;

            try
            {
                // The page index and page size pass straight through; the total item count comes
                // back through the out parameter.
                transmissionPage = ClonetWorker.SelfReference.GetTransmissionsPage(data.PageIndex, data.ItemsPerPage, out totalDataCount);
            }
            catch (Exception)
            {
                transmissionPage = new List<TransmissionInfo>();
            }

            // Serialized with camel case as {"transmissionPage": [...], "totalDataCount": n}.
            var responseData = new { TransmissionPage = transmissionPage, TotalDataCount = totalDataCount };
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            string responseDataString = JsonConvert.SerializeObject(responseData, responseData.GetType(), settings);

            return Ok(responseDataString);
        }

        /// <summary>
        /// Zjistí, zda je dostupná novější verze
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetNewVersionInfo()
        {
            // These defaults mean "no newer version". They are returned unchanged whenever the
            // check fails.
            bool newVersionAvailable = false;
            string newVersionNumber = "";
            string changesUrlLink = "";

            using (WebClient infoDownloader = new WebClient())
            {
                try
                {
                    // The downloaded text must hold the version on its first line and the changes
                    // link on its second. A network error, a missing URL or a malformed version is
                    // swallowed by the empty catch.
                    string versionInfoText = infoDownloader.DownloadString(ClonetWorker.SelfReference.ServerConfig.NewVersionInfoUrl);

                    if(!String.IsNullOrEmpty(versionInfoText))
                    {
                        string[] versionInfo = versionInfoText.Split(new string[] { "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);

                        // Fewer than two lines counts as "no newer version".
                        if (versionInfo.Length > 1)
                        {
                            Version currentVersion = Assembly.GetEntryAssembly().GetName().Version;
                            Version newVersion = new Version(versionInfo[0].Trim());

                            if (newVersion > currentVersion)
                            {
                                newVersionAvailable = true;
                                newVersionNumber = newVersion.ToString();
                                // The second line is passed on as-is, without trimming.
                                changesUrlLink = versionInfo[1];
                            }
                        }
                    }
                }
                catch
                {
                }

                // The response is built whether or not the check succeeded.
                var responseData = new { NewVersionAvailable = newVersionAvailable, NewVersionNumber = newVersionNumber, ChangesUrl = changesUrlLink };
                var jsonSettings = new JsonSerializerSettings();
                jsonSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
                string responseDataString = JsonConvert.SerializeObject(responseData, responseData.GetType(), jsonSettings);

                return Ok(responseDataString);
            }
        }
    }
}
