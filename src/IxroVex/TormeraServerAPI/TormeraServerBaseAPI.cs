/*
 * Builds, sends and decodes one signed HTTP call to the server per instance, and reacts to
 * failures that call for a new session. The static GET, POST and POSTText factories fill a
 * RequestData. Request or RequestAsync then takes the URL from the shared static CurrentSession
 * under SessionInitLock, adds the signature header and writes an optional JSON or text body, which
 * can be gzipped. It reads the reply as UTF-8 and hands it to ProcessJSON to set Response. Any
 * exception becomes a ServerError in Error, is reported to DebugInfoAction, may raise
 * OnApiErrorDetected, and may start a rediscovery through sessionCreator, with at most one running
 * at a time. CurrentSession starts as null, so SetCurrentSession must run before any request is
 * sent; until then each request is skipped and logged.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using fastJSON;
using System.Net;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Diagnostics;
using log4net;
using System.Globalization;
using System.Threading;
using IxroVex.Utils;
using BelsaTra.BaseServices.DebugUtils;
using System.Threading.Tasks;

namespace IxroVex.TormeraServerAPI
{
    public class TormeraServerBaseAPI
    {
        /// <summary>
        /// Implemented elsewhere and set through the static sessionCreator field; HandleError calls
        /// it when a failed request needs rediscovery.
        /// </summary>
        public interface ISessionCreator
        {
            /// <summary>
            /// Receives the session that the failed request's URL was built from, which may no
            /// longer be CurrentSession by the time of the call.
            /// </summary>
            void onErrorNeedsRediscovery(SessionData sessionData);
        }

        public const String API_VERSION = "3.0";

        public const String Resource_Wishlists = "wishlists";
        public const String Resource_Wishes = "wishes";
        public enum ResourceType { Dashboard, Radio, AudioPodcast, VideoPodcast, TV, Wishes, Wishlists };


        /// <summary>
        /// Shared by all instances; it is read and replaced only inside a SessionInitLock scope,
        /// except for one log line in HandleError.
        /// </summary>
        private static SessionData CurrentSession = null;
        /// <summary>
        /// Set only by getRequestUrl, so it records which session produced this instance's last
        /// URL; if Request(Uri) is called directly, it keeps its earlier value, which starts as
        /// null.
        /// </summary>
        private SessionData RequestSession = null;

        /// <summary>
        /// Maps a ResourceType to its path segment. TV maps to "tvtab" rather than its enum name,
        /// and a value outside the enum, such as one produced by a cast, yields an empty string.
        /// </summary>
        protected static string getResourceString(ResourceType res)
        {
            switch (res)
            {
                case ResourceType.Dashboard:
                    return "dashboard";
                case ResourceType.Radio:
                    return "radio";
                case ResourceType.AudioPodcast:
                    return "audiopodcast";
                case ResourceType.VideoPodcast:
                    return "videopodcast";
                case ResourceType.TV:
                    return "tvtab";
                case ResourceType.Wishes:
                    return Resource_Wishes;
                case ResourceType.Wishlists:
                    return Resource_Wishlists;
            }
            return String.Empty;
        }

        /// <summary>
        /// The getter is private, so only this class reads it, in SetCurrentSession; while it is
        /// null, the status notifications there are skipped.
        /// </summary>
        public static IServerConnectionStatus ServerConnectionStatus { private get; set; } = null;

        protected static ILog logger = LogManager.GetLogger(typeof(TormeraServerBaseAPI).Name);
        private static ILog profileLogger = LogManager.GetLogger("Profile");
        public static bool SIMULATE_REDISCOVERY_FROM_SERVER = false;
        /// <summary>
        /// Read only by the synchronous Request(Uri), which then sets a timeout of 5 s on a thread
        /// named "UI" and 10 s on any other thread.
        /// </summary>
        public static bool UseTimeoutForCentennialApp = false;

        /// <summary>
        /// Flag holding 0 or 1 that HandleError tests and sets with Interlocked.Exchange, so that
        /// at most one rediscovery runs at a time across all instances.
        /// </summary>
        private static int isRediscoveryRunning = 0;

        /// <summary>
        /// Describes a single call. The factories set at most one of Parameters4POST and Text4POST;
        /// if either is non-null, the request is sent as a POST.
        /// </summary>
        public class RequestData
        {
            public string BasePath = String.Empty;
            public string NavigationUrl = String.Empty;
            public NameValueCollection QueryParams = new NameValueCollection();
            /// <summary>
            /// Serialized with fastJSON as the POST body; null means no JSON body is written.
            /// </summary>
            public Dictionary<String, object> Parameters4POST = null;
            /// <summary>
            /// Raw text body; POSTText turns a null argument into an empty string, so the request
            /// is still sent as a POST.
            /// </summary>
            public String Text4POST = null;
            public String Functionality = String.Empty;
            public bool UseGZipOnPost = false;
        }

        /// <summary>
        /// Public and replaceable; the protected copy constructor shares this same instance rather
        /// than copying it, so later changes through either object are seen by both.
        /// </summary>
        public RequestData requestData = new RequestData();

        private object response = null;

        /// <summary>
        /// Holds the last successful result from ProcessJSON. Request(Uri) clears Error at the
        /// start of each call but replaces Response only on success, so after a failed repeat call
        /// Response still holds the earlier result; check Error to tell the two cases apart.
        /// </summary>
        public object Response
        {
            get
            {
                return response;
            }
            protected set
            {
                response = value;
            }
        }


        /// <summary>
        /// Flattens an exception, and when present the server's JSON error body, into simple fields
        /// for logging and for the rediscovery decision.
        /// </summary>
        public class ServerError
        {
            public Exception Exception { get; private set; }

            public HttpStatusCode HttpStatusCode { get; private set; }

            public WebExceptionStatus WebExceptionStatus { get; private set; }

            public bool IsCustomError { get; private set; }
            public int ErrorNumber { get; private set; }
            public string Description { get; private set; }
            public string Action { get; private set; }

            /// <summary>
            /// Left null when the body has no "limit" key, unlike Description and Action, which
            /// default to an empty string.
            /// </summary>
            public string ExceededLimit { get; private set; }
            public string ExceedingValue { get; private set; }

            private ServerError(Exception ex)
            {
                Exception = ex;
                HttpStatusCode = HttpStatusCode.OK;
                WebExceptionStatus = WebExceptionStatus.Success;
                IsCustomError = false;
                ErrorNumber = -1;
                Description = String.Empty;
                Action = String.Empty;
            }

            /// <summary>
            /// An exception that is not a WebException keeps the defaults: status OK,
            /// WebExceptionStatus Success and ErrorNumber -1. As a result it never counts as an
            /// HTTP error in MakeTormeraPinkIfNeeded.
            /// </summary>
            public static ServerError From(Exception ex)
            {
                var res = new ServerError(ex);
                if (res.Exception is WebException)
                {
                    var webEx = res.Exception as WebException;
                    res.WebExceptionStatus = webEx.Status;
                    // Preset for WebExceptions that carry no HTTP response, such as a name
                    // resolution failure; it is overwritten below when a real status is available.
                    res.HttpStatusCode = HttpStatusCode.InternalServerError;

                    if (webEx.Response is HttpWebResponse)
                    {
                        try
                        {
                            // Disposing the response here closes webEx.Response, so its body can
                            // be read only once, at this point.
                            using (var rsp = webEx.Response as HttpWebResponse)
                            {
                                res.HttpStatusCode = rsp.StatusCode;

                                using (var r = new StreamReader(rsp.GetResponseStream(), Encoding.UTF8))
                                {
                                    String responseText = r.ReadToEnd();
                                    // A body that is not a JSON object gives null from the cast,
                                    // and every custom field then keeps its default.
                                    var jsonDict = JSON.Instance.Parse(responseText) as Dictionary<string, object>;
                                    if (jsonDict != null)
                                    {
                                        if (jsonDict.ContainsKey("type"))
                                        {
                                            // The comparison is case-sensitive: "custom" sets the
                                            // flag, but "Custom" does not.
                                            res.IsCustomError = String.Compare("custom", jsonDict["type"].ToString()) == 0;
                                        }
                                        if (jsonDict.ContainsKey("errorno"))
                                        {
                                            int errorNumber = -1;
                                            // For example, an errorno of 42 or "42" becomes 42,
                                            // while "abc" fails TryParse and leaves ErrorNumber at
                                            // -1.
                                            if (Int32.TryParse(jsonDict["errorno"].ToString(), out errorNumber))
                                            {
                                                res.ErrorNumber = errorNumber;
                                            }
                                        }
                                        if (jsonDict.ContainsKey("description"))
                                        {
                                            res.Description = jsonDict["description"].ToString();
                                        }
                                        if (jsonDict.ContainsKey("erroraction"))
                                        {
                                            res.Action = jsonDict["erroraction"].ToString();
                                        }
                                        if (jsonDict.ContainsKey("limit"))
                                        {
                                            res.ExceededLimit = jsonDict["limit"].ToString();
                                        }
                                        if (jsonDict.ContainsKey("value"))
                                        {
                                            res.ExceedingValue = jsonDict["value"].ToString();
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex2)
                        {
                            // A failure while reading or parsing the body is only logged at debug
                            // level; the status and any fields set before the failure are kept.
                            if (!string.IsNullOrEmpty(ex2.Message)) logger.Debug("ServerError# Error reading WebResponse: " + ex2.Message);
                        }
                    }
                }
                return res;
            }

            public override string ToString()
            {
                return $"Exception = {Exception}, HttpStatusCode = {HttpStatusCode}, WebExceptionStatus = {WebExceptionStatus}, IsCustomError = {IsCustomError}, ErrorNumber = {ErrorNumber}, Description = {Description}, Action = {Action}";
            }
        }

        public ServerError Error { get; private set; }

        /// <summary>
        /// Passed to fastJSON only on the uncompressed Parameters4POST path; the gzip branch uses
        /// the two-argument ToJSON overload.
        /// </summary>
        public bool serializeNullValues = true;

        /// <summary>
        /// Lets subclasses wrap an instance returned by a factory: the RequestData is shared, while
        /// Response and Error start out empty.
        /// </summary>
        protected TormeraServerBaseAPI(TormeraServerBaseAPI apiBase)
        {
            initDefaultData();
            requestData = apiBase.requestData;
        }

        private TormeraServerBaseAPI(RequestData data)
        {
            initDefaultData();
            requestData = data;
        }

        private void initDefaultData()
        {
            Response = null;
            Error = null;
        }

        /// <summary>
        /// Throws InvalidOperationException unless the calling thread currently holds
        /// SessionInitLock.
        /// </summary>
        internal static void CheckLocked() => SessionInitLock.CheckLocked();

        public static SessionData GetCurrentSession()
        {
            using (new SessionInitLock())
            {
                return CurrentSession;
            }
        }

        /// <summary>
        /// Returns an empty string both when there is no session and when the session's
        /// TormeraServer is null.
        /// </summary>
        public static string GetCurrentTormeraServer() => GetCurrentSession()?.TormeraServer ?? string.Empty;

        /// <summary>
        /// Replaces the session used by every later getRequestUrl call. It notifies
        /// ServerConnectionStatus with the new session ID, or with an empty string when the session
        /// is cleared to null.
        /// </summary>
        internal static void SetCurrentSession(SessionData newSession)
        {
            using (new SessionInitLock())
            {
                CurrentSession = newSession;

                if (CurrentSession != null)
                {
                    logger.InfoFormat("[SetCurrentSession] Started new session: " + CurrentSession?.ToString());

                    ServerConnectionStatus?.setServerConnectionAvailable(false, CurrentSession.TormeraSessionID);
                }
                else
                {
                    logger.ErrorFormat("[SetCurrentSession] No session available");

                    ServerConnectionStatus?.setServerConnectionAvailable(true, String.Empty);
                }
            }
        }

        /// <summary>
        /// Overridable flags passed to PrepareRequest, so a subclass can leave the session ID or
        /// the API version out of its URL.
        /// </summary>
        public virtual bool UseSessionId => true;
        public virtual bool UseApiVersion => true;

        /// <summary>
        /// Optional debug hook, invoked up to twice per request: once when the request is ready to
        /// send and once with either the response text or the error.
        /// </summary>
        public static Action<Object> DebugInfoAction { get; set; }

        /// <summary>
        /// Snapshot passed to DebugInfoAction. The first constructor is used before sending and
        /// after a reply; the second is used on failure.
        /// </summary>
        public class ApiCallInfo
        {
            public TormeraServerBaseAPI Api { get; }
            public Uri Uri { get; }
            public DateTime Time { get; }
            public string Method { get; }
            /// <summary>
            /// The request code disposes this response when its using block ends, so a handler must
            /// read it during the DebugInfoAction call.
            /// </summary>
            public WebResponse WebResponse { get; }
            public string ResponseText { get; }
            public ServerError Error { get; }
            /// <summary>
            /// Body length as set by the request code: UTF-8 bytes before compression for gzip
            /// bodies, and characters otherwise.
            /// </summary>
            public int Size { get; internal set; }
            /// <summary>
            /// Evaluated on the thread that constructs the object, so for the async path it names
            /// whichever thread is running at that point after an await.
            /// </summary>
            public string ThreadName { get; } = String.IsNullOrEmpty(Thread.CurrentThread.Name) ? Thread.CurrentThread.ManagedThreadId.ToString() : Thread.CurrentThread.Name;
            public bool IsAsync { get; set; } = false;

            public ApiCallInfo(TormeraServerBaseAPI api, Uri uri, DateTime time, string method, WebResponse webResponse = null, string responseText = null)
            {
                Api = api;
                Uri = uri;
                Time = time;
                Method = method;
                WebResponse = webResponse;
                ResponseText = responseText;
            }

            public ApiCallInfo(TormeraServerBaseAPI api, Uri uri, DateTime time, string method, ServerError error)
            {
                Api = api;
                Uri = uri;
                Time = time;
                Method = method;
                Error = error;
            }
        }

        /// <summary>
        /// True for a connect or DNS failure, for an HTTP status of 502 or above, or when the
        /// server's erroraction equals "rediscovery", ignoring case. For example, 503 gives true;
        /// 404 and 500 give false unless the action says "rediscovery".
        /// </summary>
        public static bool requestErrorNeedsRediscovery(ServerError error)
        {
            return ((error.WebExceptionStatus == WebExceptionStatus.ConnectFailure
                    || error.WebExceptionStatus == WebExceptionStatus.NameResolutionFailure
                    || (int)(error.HttpStatusCode) >= 502)
                    || String.Compare(error.Action, "rediscovery", true) == 0);
        }

        public static event Action OnApiErrorDetected;
        /// <summary>
        /// Raises OnApiErrorDetected for HTTP statuses of 400 and above; this includes the preset
        /// 500 used for WebExceptions that have no response.
        /// </summary>
        private void MakeTormeraPinkIfNeeded()
        {
            if (Error != null && (int)Error.HttpStatusCode >= 400)
                OnApiErrorDetected?.Invoke();
        }

        /// <summary>
        /// Rediscovery is considered only for WebExceptions that were not cancelled and that pass
        /// requestErrorNeedsRediscovery; every other error is left in Error for the caller.
        /// </summary>
        protected virtual void HandleError(Uri requestUrl)
        {
            if (Error.Exception is WebException
                && Error.WebExceptionStatus != WebExceptionStatus.RequestCanceled
                && requestErrorNeedsRediscovery(Error))
            {
                logger.WarnFormat("Failed request requires rediscovery: {0}", requestUrl);
                // The flag is tested and set in one step, so only one thread runs a rediscovery,
                // and it is cleared even when onErrorNeedsRediscovery throws.
                if (Interlocked.Exchange(ref isRediscoveryRunning, 1) == 1)
                {
                    logger.WarnFormat("Skipped rediscovery because another one is already running (requestUrl={0})", requestUrl.AbsoluteUri);
                    return;
                }

                // Reads CurrentSession for logging only; the creator receives RequestSession,
                // which is the session this failed URL was built from.
                logger.WarnFormat("Server requested a new session: {0} CurrentSession={1}", requestUrl.AbsoluteUri, CurrentSession);
                try
                {
                    sessionCreator?.onErrorNeedsRediscovery(RequestSession);
                }
                finally
                {
                    // A plain assignment is enough here because only the thread that won the
                    // Exchange reaches this point.
                    isRediscoveryRunning = 0;
                }
            }
        }

        /// <summary>
        /// Holds SessionInitLock while it checks and captures the session, so SetCurrentSession
        /// cannot swap the session halfway through building the URL.
        /// </summary>
        protected virtual Uri getRequestUrl()
        {
            using (new ScopedTraceNET("TormeraServerBaseAPI.getRequestUrl"))
            using (new ScopedTraceNET("TormeraServerBaseAPI.getRequestUrl " + requestData.BasePath))
                using (new SessionInitLock())
                {
                    if (CurrentSession == null)
                        throw new NoSessionAvailableException();

                    // Captured so that HandleError can pass the exact session behind this request
                    // to onErrorNeedsRediscovery.
                    RequestSession = CurrentSession;
                    var rb = CurrentSession.PrepareRequest(requestData.Functionality, requestData.BasePath, requestData.NavigationUrl, requestData.QueryParams, UseSessionId, UseApiVersion);

                    return rb.Uri;
                }
        }

        /// <summary>
        /// Private signal from getRequestUrl; the Request overloads catch it, log it and return
        /// without sending anything or setting Error.
        /// </summary>
        private class NoSessionAvailableException : Exception
        {
            public NoSessionAvailableException() { }
        }

        /// <summary>
        /// Static and shared by all instances; when it is null, HandleError skips rediscovery
        /// silently.
        /// </summary>
        public static ISessionCreator sessionCreator = null;

        /// <summary>
        /// A using-scoped wrapper around one static monitor. Monitor is reentrant, so a thread that
        /// already holds it can nest scopes, and Dispose must run on the same thread that entered.
        /// </summary>
        internal class SessionInitLock : IDisposable
        {
            static readonly object sessionInitLock = new Object();

            private DateTime tryingTime;
            private DateTime enteredTime;

            public SessionInitLock()
            {
                tryingTime = DateTime.Now;
                using (new ScopedTraceNET("SessionInitLock_Monitor.Enter"))
                {
                    Monitor.Enter(sessionInitLock);
                }
                this.enteredTime = DateTime.Now;
            }

            public void Dispose()
            {
                Monitor.Exit(sessionInitLock);
            }

            public static void CheckLocked()
            {
                if (!Monitor.IsEntered(sessionInitLock))
                {
                    throw new InvalidOperationException(nameof(sessionInitLock) + " must be locked");
                }
            }
        }

        /// <summary>
        /// Subclasses override this to turn the raw reply into their own result type; the base
        /// returns fastJSON's generic object.
        /// </summary>
        protected virtual object ProcessJSON(string jsonString)
        {
            return JSON.Instance.ToObject(jsonString);
        }

        /// <summary>
        /// Synchronous entry point that returns Response. When SIMULATE_REDISCOVERY_FROM_SERVER is
        /// set, it clears the flag first, so the simulated rediscovery fires once, after the
        /// request and whatever its outcome.
        /// </summary>
        public object Request()
        {
            Request(null, null);
            if (SIMULATE_REDISCOVERY_FROM_SERVER)
            {
                SIMULATE_REDISCOVERY_FROM_SERVER = false;
                sessionCreator.onErrorNeedsRediscovery(RequestSession);
            }
            return Response;
        }

        /// <summary>
        /// Matches the BackgroundWorker DoWork signature. It stores this object in e.Result so that
        /// a completion handler can read Response and Error from it.
        /// </summary>
        public void Request(Object sender, DoWorkEventArgs e)
        {
            if (e != null)
                e.Result = this;

            try
            {
                Uri requestUrl = getRequestUrl();
                this.Request(requestUrl);
            }
            catch (NoSessionAvailableException)
            {
                logger.ErrorFormat("Skipped request because no session is available: " + this?.ToString());
            }
        }

        public void Request(Uri requestUrl)
        {
            // Cleared first so that Error describes only this call; a null URL returns right after
            // this with Error still null.
            Error = null;
            if (null == requestUrl)
            {
                logger.Error("TormeraServerBaseAPI: RequestURL is null !!!");
                return;
            }

            String requestMethod = "GET";
            using (new ScopedTraceNET("TormeraServerAPI.Request_FOR " + requestUrl?.ToString()))
            using (new ScopedTraceNET("TormeraServerAPI.Request"))
                try
                {
                    Stopwatch s = Stopwatch.StartNew();

                    // Prepare the request
                    HttpWebRequest request = WebRequest.Create(requestUrl) as HttpWebRequest;
                    // Add signature-authentification-header
                    TormeraViewsSignature viewsSignature = new TormeraViewsSignature(requestUrl.AbsoluteUri);
                    // This replaces the whole header collection, so it must come before any other
                    // Headers.Add call, or those headers would be lost.
                    request.Headers = viewsSignature.GetAuthentificationHeader();
                    request.Headers.Add("Cache-Control", "no-cache");
                    // Decompression happens transparently, so the StreamReader below always sees
                    // plain text whether or not the server compresses the reply.
                    request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    if (TormeraServerBaseAPI.UseTimeoutForCentennialApp)
                        request.Timeout = Thread.CurrentThread.Name == "UI" ? 5000 : 10000;

                    logger.Info("ServerRequest# " + requestUrl.AbsoluteUri + " built");
                    int size = 0;
                    if (requestData.Parameters4POST != null)
                    {
                        request.ProtocolVersion = new Version("1.0");
                        requestMethod = request.Method = "POST";
                        request.ContentType = "application/json";

                        // The header is added before GetRequestStream because headers cannot
                        // change once the request stream has been opened.
                        if (requestData.UseGZipOnPost)
                        {
                            request.Headers.Add("Content-Encoding", "gzip");
                        }

                        using (Stream stream = request.GetRequestStream())
                        {
                            if (requestData.UseGZipOnPost)
                            {
                                // Disposing the GZipStream writes the final gzip block and closes
                                // the request stream, and it does this before GetResponse sends
                                // the request.
                                using (var zipStream = new GZipStream(stream, CompressionMode.Compress))
                                {
                                    logger.Info("ServerRequest# " + requestUrl.AbsoluteUri + " zipwrite");
                                    string json = JSON.Instance.ToJSON(requestData.Parameters4POST, false);
                                    byte[] byteData = UTF8Encoding.UTF8.GetBytes(json);
                                    zipStream.Write(byteData, 0, byteData.Length);
                                    // Counts uncompressed UTF-8 bytes; for example, a JSON string
                                    // of 10 characters with one "ä" gives 11.
                                    size = byteData.Length;
                                }
                            }
                            else
                            {
                                using (var streamWriter = new StreamWriter(stream))
                                {
                                    logger.Info("ServerRequest# " + requestUrl.AbsoluteUri + " write");
                                    string json = JSON.Instance.ToJSON(requestData.Parameters4POST, false, true, true, serializeNullValues);
                                    streamWriter.Write(json);
                                    // Counts characters rather than bytes, so the figure differs
                                    // from the gzip branch for non-ASCII text.
                                    size = json.Length;
                                }
                            }
                        }
                    }

                    // Checked independently of Parameters4POST. The factories never set both, so
                    // at most one body is written.
                    if (requestData.Text4POST != null)
                    {
                        request.ProtocolVersion = new Version("1.0");
                        requestMethod = request.Method = "POST";

                        if (requestData.UseGZipOnPost)
                        {
                            request.Headers.Add("Content-Encoding", "gzip");
                        }

                        using (Stream stream = request.GetRequestStream())
                        {
                            if (requestData.UseGZipOnPost)
                            {
                                using (var zipStream = new GZipStream(stream, CompressionMode.Compress))
                                {
                                    logger.Info("ServerRequest# " + requestUrl.AbsoluteUri + " zipwrite");
                                    byte[] byteData = UTF8Encoding.UTF8.GetBytes(requestData.Text4POST);
                                    zipStream.Write(byteData, 0, byteData.Length);
                                    size = byteData.Length;
                                }
                            }
                            else
                            {
                                using (var streamWriter = new StreamWriter(stream))
                                {
                                    logger.Info("ServerRequest# " + requestUrl.AbsoluteUri + " write");
                                    streamWriter.Write(requestData.Text4POST);
                                    size = requestData.Text4POST.Length;
                                }
                            }
                        }
                    }

                    DebugInfoAction?.Invoke(new ApiCallInfo(this, requestUrl, DateTime.UtcNow, requestMethod) { Size = size });
                    logger.Info("ServerRequest# " + requestUrl.AbsoluteUri);
                    // Get the response
                    using (WebResponse webResponse = request.GetResponse())
                    {
                        DateTime webResponseTime = DateTime.UtcNow;

                        using (var streamReader = new StreamReader(webResponse.GetResponseStream(), System.Text.Encoding.UTF8))
                        {
                            string jsonString = streamReader.ReadToEnd();

                            DebugInfoAction?.Invoke(new ApiCallInfo(this, requestUrl, webResponseTime, requestMethod, webResponse, jsonString) { Size = jsonString.Length });

                            // Runs only when the reply was read completely; an exception thrown by
                            // ProcessJSON is handled like any request failure.
                            Response = ProcessJSON(jsonString);
                        }
                    }

                    profileLogger.InfoFormat(String.Format("TormeraServerAPI.Request      completed:\t{0,5}\t{1}", (int)s.ElapsedMilliseconds, requestUrl));
                }
                catch (Exception ex)
                {
                    DateTime time = DateTime.UtcNow;
                    // Reads the error body when there is one, so the logging and rediscovery steps
                    // below can use the server's erroraction and errorno.
                    Error = ServerError.From(ex);

                    DebugInfoAction?.Invoke(new ApiCallInfo(this, requestUrl, time, requestMethod, Error));

                    logger.ErrorFormat("ServerError# for {0}: {1} - {2} (HttpStatusCode={3}, WebExceptionStatus={4}, ErrorNumber={5}, Action={6}, Description={7}", requestUrl.AbsoluteUri, ex.GetType().Name, ex.Message, Error.HttpStatusCode, Error.WebExceptionStatus, Error.ErrorNumber, Error.Action, Error.Description);
                    // Runs before HandleError, so the error event fires even when HandleError then
                    // starts or skips a rediscovery.
                    MakeTormeraPinkIfNeeded();

                    HandleError(requestUrl);
                }
        }


        /// <summary>
        /// Async counterpart of Request(). It does not check SIMULATE_REDISCOVERY_FROM_SERVER, and
        /// it returns Response under the same rules.
        /// </summary>
        public async Task<object> RequestAsync()
        {
            await RequestAsync(null, null);
            return Response;
        }

        /// <summary>
        /// Async DoWork-style variant: it sets e.Result the same way and swallows
        /// NoSessionAvailableException in the same way.
        /// </summary>
        public async Task RequestAsync(Object sender, DoWorkEventArgs e)
        {
            if (e != null)
                e.Result = this;

            try
            {
                Uri requestUrl = getRequestUrl();
                await this.RequestAsync(requestUrl);
            }
            catch (NoSessionAvailableException)
            {
                logger.ErrorFormat("Skipped request because no session is available: " + this?.ToString());
            }
        }

        /// <summary>
        /// Same steps as Request(Uri), except that debug records are marked IsAsync and the network
        /// waits are awaited.
        /// </summary>
        public async Task RequestAsync(Uri requestUrl)
        {
            Error = null;
            if (null == requestUrl)
            {
                logger.Error("TormeraServerBaseAPI: RequestURL is null !!!");
                return;
            }

            String requestMethod = "GET";
            try
            {
                Stopwatch s = Stopwatch.StartNew();

                // Prepare the request
                HttpWebRequest request = WebRequest.Create(requestUrl) as HttpWebRequest;
                // Add signature-authentification-header
                TormeraViewsSignature viewsSignature = new TormeraViewsSignature(requestUrl.AbsoluteUri);
                // As in the synchronous path, the signature header replaces the collection, so it
                // must be set before the other headers are added.
                request.Headers = viewsSignature.GetAuthentificationHeader();
                request.Headers.Add("Cache-Control", "no-cache");
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                logger.Info("ServerRequest# " + requestUrl.AbsoluteUri + " built");
                int size = 0;
                if (requestData.Parameters4POST != null)
                {
                    request.ProtocolVersion = new Version("1.0");
                    requestMethod = request.Method = "POST";
                    request.ContentType = "application/json";

                    if (requestData.UseGZipOnPost)
                    {
                        request.Headers.Add("Content-Encoding", "gzip");
                    }

                    using (Stream stream = await request.GetRequestStreamAsync())
                    {
                        if (requestData.UseGZipOnPost)
                        {
                            // The GZipStream must be disposed before GetResponseAsync, so that the
                            // final gzip block is written and the request stream is closed first.
                            using (var zipStream = new GZipStream(stream, CompressionMode.Compress))
                            {
                                logger.Info("ServerRequest# " + requestUrl.AbsoluteUri + " zipwrite");
                                string json = JSON.Instance.ToJSON(requestData.Parameters4POST, false);
                                byte[] byteData = UTF8Encoding.UTF8.GetBytes(json);
                                zipStream.Write(byteData, 0, byteData.Length);
                                size = byteData.Length;
                            }
                        }
                        else
                        {
                            using (var streamWriter = new StreamWriter(stream))
                            {
                                logger.Info("ServerRequest# " + requestUrl.AbsoluteUri + " write");
                                string json = JSON.Instance.ToJSON(requestData.Parameters4POST, false, true, true, serializeNullValues);
                                streamWriter.Write(json);
                                size = json.Length;
                            }
                        }
                    }
                }

                if (requestData.Text4POST != null)
                {
                    request.ProtocolVersion = new Version("1.0");
                    requestMethod = request.Method = "POST";

                    if (requestData.UseGZipOnPost)
                    {
                        request.Headers.Add("Content-Encoding", "gzip");
                    }

                    using (Stream stream = request.GetRequestStream())
                    {
                        if (requestData.UseGZipOnPost)
                        {
                            using (var zipStream = new GZipStream(stream, CompressionMode.Compress))
                            {
                                logger.Info("ServerRequest# " + requestUrl.AbsoluteUri + " zipwrite");
                                byte[] byteData = UTF8Encoding.UTF8.GetBytes(requestData.Text4POST);
                                zipStream.Write(byteData, 0, byteData.Length);
                                size = byteData.Length;
                            }
                        }
                        else
                        {
                            using (var streamWriter = new StreamWriter(stream))
                            {
                                logger.Info("ServerRequest# " + requestUrl.AbsoluteUri + " write");
                                streamWriter.Write(requestData.Text4POST);
                                size = requestData.Text4POST.Length;
                            }
                        }
                    }
                }

                // The IsAsync flag lets a DebugInfoAction consumer tell these records apart from
                // the synchronous ones.
                DebugInfoAction?.Invoke(new ApiCallInfo(this, requestUrl, DateTime.UtcNow, requestMethod) { IsAsync = true, Size = size });
                logger.Info("ServerRequest# " + requestUrl.AbsoluteUri);
                // Get the response
                using (WebResponse webResponse = await request.GetResponseAsync())
                {
                    DateTime webResponseTime = DateTime.UtcNow;
                    using (var streamReader = new StreamReader(webResponse.GetResponseStream(), System.Text.Encoding.UTF8))
                    {
                        string jsonString = streamReader.ReadToEnd();

                        DebugInfoAction?.Invoke(new ApiCallInfo(this, requestUrl, webResponseTime, requestMethod, webResponse, jsonString) { IsAsync = true, Size = jsonString.Length });

                        Response = ProcessJSON(jsonString);
                    }
                }

                profileLogger.InfoFormat(String.Format("TormeraServerAPI.RequestAsync completed:\t{0,5}\t{1}", (int)s.ElapsedMilliseconds, requestUrl));
            }
            catch (Exception ex)
            {
                DateTime time = DateTime.UtcNow;
                // From here on, error handling matches the synchronous path, including a possible
                // rediscovery through HandleError.
                Error = ServerError.From(ex);

                DebugInfoAction?.Invoke(new ApiCallInfo(this, requestUrl, time, requestMethod, Error) { IsAsync = true });

                logger.ErrorFormat("ServerError# for {0}: {1} - {2} (HttpStatusCode={3}, WebExceptionStatus={4}, ErrorNumber={5}, Action={6}, Description={7}", requestUrl.AbsoluteUri, ex.GetType().Name, ex.Message, Error.HttpStatusCode, Error.WebExceptionStatus, Error.ErrorNumber, Error.Action, Error.Description);
                MakeTormeraPinkIfNeeded();

                HandleError(requestUrl);
            }
        }

        /// <summary>
        /// Short overload that passes null for both navigationUrl and queryParams, overriding
        /// RequestData's empty defaults.
        /// </summary>
        protected static TormeraServerBaseAPI GET(String functionality, String url)
        {
            return GET(functionality, url, null, null);
        }

        protected static TormeraServerBaseAPI GET(String functionality, String url, NameValueCollection queryParams)
        {
            return GET(functionality, url, null, queryParams);
        }

        /// <summary>
        /// Only builds the object; nothing is sent until Request or RequestAsync runs and reads
        /// CurrentSession.
        /// </summary>
        protected static TormeraServerBaseAPI GET(String functionality, String baseUrl, String navigationUrl, NameValueCollection queryParams)
        {
            RequestData requestData = new RequestData();
            requestData.Functionality = functionality;
            requestData.BasePath = baseUrl;
            requestData.NavigationUrl = navigationUrl;
            requestData.QueryParams = queryParams;
            requestData.Parameters4POST = null;

            return new TormeraServerBaseAPI(requestData);
        }

        protected static TormeraServerBaseAPI POST(String functionality,
                                                   String url,
                                                   Dictionary<String, object> postParams,
                                                   bool gzip)
        {
            // Replacing null with an empty dictionary keeps Parameters4POST non-null, so the call
            // is still sent as a POST with a serialized empty dictionary as its body.
            if (postParams == null)
            {
                postParams = new Dictionary<string, object>();
            }

            RequestData requestData = new RequestData();
            requestData.Functionality = functionality;
            requestData.BasePath = url;
            requestData.NavigationUrl = String.Empty;
            requestData.QueryParams = null;
            requestData.Parameters4POST = postParams;
            requestData.UseGZipOnPost = gzip;

            return new TormeraServerBaseAPI(requestData);
        }

        protected static TormeraServerBaseAPI POSTText(String functionality,
                                                       String url,
                                                       String postText,
                                                       bool gzip)
        {
            RequestData requestData = new RequestData();
            requestData.Functionality = functionality;
            requestData.BasePath = url;
            requestData.NavigationUrl = String.Empty;
            requestData.QueryParams = null;
            requestData.Text4POST = postText ?? String.Empty;
            requestData.UseGZipOnPost = gzip;

            return new TormeraServerBaseAPI(requestData);
        }

        /// <summary>
        /// Returns only the base path; the "no session" log lines use it to name the skipped
        /// request.
        /// </summary>
        public override string ToString() { return requestData.BasePath; }

        /// <summary>
        /// Converts to UTC, then formats with milliseconds and a literal "Z". An Unspecified-kind
        /// value is treated as local time by ToUniversalTime, and the invariant culture keeps the
        /// separators fixed.
        /// </summary>
        static public string getExpectedFormatUTC(DateTime dt)
        {
            return dt.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        }
    }
}
