// Stand-in for the compliance cloud server: takes the app's posts on 127.0.0.1, checks their hash, stores them and answers the reply types the app reads.
using ComplianceCloud;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CloudServer
{
	public class Server : IDisposable
	{
		#region Fields Privates

		// Route, then the request type and the reply type posted and read by ComplianceCloud.Communicator.
		private static readonly Dictionary<string, Type[]> Routes = new Dictionary<string, Type[]>
		{
			{ Globals.RegisterURL, new[] { typeof(ReaderRegisterData), typeof(ReaderRegisterResponse) } },
			{ Globals.PingURL, new[] { typeof(ReaderPingData), typeof(ReaderPingResponse) } },
			{ Globals.UnitURL, new[] { typeof(UnitPingData), typeof(UnitPingResponse) } },
			{ Globals.EventLogURL, new[] { typeof(EventLogData), typeof(EventLogResponse) } },
			{ Globals.HealthURL, new[] { typeof(HealthData), typeof(HealthResponse) } },
		};

		private readonly object _lock = new object();
		private readonly Dictionary<string, Site> _sites = new Dictionary<string, Site>();
		private readonly Dictionary<string, Reader> _readers = new Dictionary<string, Reader>();
		private readonly Dictionary<string, Unit> _units = new Dictionary<string, Unit>();
		private readonly List<EventLogData> _events = new List<EventLogData>();
		private readonly List<HealthData> _health = new List<HealthData>();
		private readonly List<JObject> _liveLogs = new List<JObject>();
		private readonly List<Request> _requests = new List<Request>();
		private HttpListener _listener;
		private Thread _thread;
		private bool _ownFolder;

		#endregion

		#region Constructors

		/// <summary>
		/// Keeps its request file in a new temporary folder, removed on Dispose.
		/// </summary>
		public Server() : this(null)
		{
			_ownFolder = true;
		}

		/// <summary>
		/// Keeps its request file (requests.jsonl) in the folder; what an earlier run stored there is read back.
		/// </summary>
		public Server(string folder)
		{
			Folder = folder ?? Path.Combine(Path.GetTempPath(), "CloudServer-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Folder);
			LogFile = Path.Combine(Folder, "requests.jsonl");
			Load();
		}

		#endregion

		#region Properties

		/// <summary>
		/// Any path that is not one of the routes takes the live readings (Dockster posts to the bare ServerURL).
		/// </summary>
		public const string LiveRoute = "live";

		public string Folder { get; }

		public string LogFile { get; }

		public int Port { get; private set; }

		public string BaseUrl => "http://127.0.0.1:" + Port;

		public bool IsRunning => _listener != null;

		public List<Site> Sites { get { lock (_lock) return _sites.Values.ToList(); } }

		public List<Reader> Readers { get { lock (_lock) return _readers.Values.ToList(); } }

		public List<Unit> Units { get { lock (_lock) return _units.Values.ToList(); } }

		public List<EventLogData> Events { get { lock (_lock) return _events.ToList(); } }

		public List<HealthData> Health { get { lock (_lock) return _health.ToList(); } }

		public List<JObject> LiveLogs { get { lock (_lock) return _liveLogs.ToList(); } }

		public List<Request> Requests { get { lock (_lock) return _requests.ToList(); } }

		#endregion

		#region Delegates

		/// <summary>
		/// Raised on the server thread after a request is stored and answered.
		/// </summary>
		public event Action<Request> RequestStored;

		#endregion

		#region Methods

		/// <summary>
		/// Listens on http://127.0.0.1:port/; port 0 takes a free port.
		/// </summary>
		public void Start(int port)
		{
			if (_listener != null)
				throw new InvalidOperationException("The server is already running on " + BaseUrl);
			if (port == 0)
			{
				var probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			Port = port;
			_listener = listener;
			_thread = new Thread(() => Listen(listener)) { IsBackground = true, Name = "CloudServer" };
			_thread.Start();
		}

		public void Stop()
		{
			var listener = _listener;
			if (listener == null)
				return;
			_listener = null;
			listener.Close();
			// Close does not always wake a GetContext under way; that (background) thread then stays blocked.
			_thread.Join(TimeSpan.FromSeconds(2));
			_thread = null;
		}

		public void Dispose()
		{
			Stop();
			if (_ownFolder && Directory.Exists(Folder))
				Directory.Delete(Folder, true);
		}

		public Reader GetReader(string uid)
		{
			lock (_lock)
			{
				Reader reader;
				return uid != null && _readers.TryGetValue(uid, out reader) ? reader : null;
			}
		}

		/// <summary>
		/// Opens a site that readers can register to; a site a reader names first is opened by that registration.
		/// </summary>
		public Site AddSite(string siteUid, string siteName, string companyName)
		{
			var site = new Site { SiteUID = siteUid, SiteName = siteName, CompanyName = companyName };
			lock (_lock)
				_sites[siteUid] = site;
			return site;
		}

		private void Listen(HttpListener listener)
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					if (!listener.IsListening)
						return;
					continue;
				}
				try
				{
					Serve(context);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine("CloudServer: " + e.Message);
				}
			}
		}

		private void Serve(HttpListenerContext context)
		{
			string body;
			using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
				body = reader.ReadToEnd();
			var request = new Request
			{
				Time = DateTime.Now,
				Method = context.Request.HttpMethod,
				Path = context.Request.Url.AbsolutePath,
				Body = body
			};
			var path = request.Path.TrimEnd('/');
			request.Route = Routes.Keys.FirstOrDefault(r => path.EndsWith(r, StringComparison.OrdinalIgnoreCase)) ?? LiveRoute;

			lock (_lock)
			{
				if (request.Method != "POST")
				{
					request.Status = 405;
					request.Reply = "Only POST is taken";
				}
				else if (request.Route == LiveRoute)
				{
					AnswerLive(request);
				}
				else
				{
					Answer(request);
				}
				_requests.Add(request);
				Append(request);
			}
			var bytes = Encoding.UTF8.GetBytes(request.Reply);
			var response = context.Response;
			response.StatusCode = request.Status;
			response.ContentType = request.Status == 200 ? "application/json" : "text/plain";
			response.ContentLength64 = bytes.Length;
			response.OutputStream.Write(bytes, 0, bytes.Length);
			response.Close();
			RequestStored?.Invoke(request);
		}

		/// <summary>
		/// Parses the body as the route's request type, checks its hash with the type's own CheckHash and answers the reply type.
		/// </summary>
		private void Answer(Request request)
		{
			object data = null;
			try
			{
				data = JsonConvert.DeserializeObject(request.Body, Routes[request.Route][0]);
			}
			catch (JsonException)
			{
			}
			if (data == null)
			{
				request.Status = 400;
				request.Reply = "The body is not a " + Routes[request.Route][0].Name;
				return;
			}

			object reply;
			switch (data)
			{
				case ReaderRegisterData d:
					request.HashOk = d.CheckHash();
					reply = Register(d, request.HashOk.Value);
					break;
				case ReaderPingData d:
					request.HashOk = d.CheckHash();
					reply = new ReaderPingResponse
					{
						ResponseCode = !request.HashOk.Value ? ReaderPingResponse.ResponseCodes.Fail
							: !IsReader(d.UID) ? ReaderPingResponse.ResponseCodes.UnrecognisedUID
							: ReaderPingResponse.ResponseCodes.Success
					};
					break;
				case UnitPingData d:
					request.HashOk = d.CheckHash();
					reply = PingUnit(d, request.HashOk.Value);
					break;
				case EventLogData d:
					request.HashOk = d.CheckHash();
					reply = new EventLogResponse
					{
						ResponseCode = !request.HashOk.Value ? EventLogResponse.ResponseCodes.Fail
							: !IsReader(d.ReaderUID) ? EventLogResponse.ResponseCodes.UnrecognisedReaderUID
							: EventLogResponse.ResponseCodes.Success
					};
					break;
				case HealthData d:
					request.HashOk = d.CheckHash();
					reply = new HealthResponse
					{
						ResponseCode = !request.HashOk.Value ? HealthResponse.ResponseCodes.Fail
							: !IsReader(d.ReaderUID) ? HealthResponse.ResponseCodes.UnrecognisedReaderUID
							: HealthResponse.ResponseCodes.Success
					};
					break;
				default:
					throw new InvalidOperationException(data.GetType().Name);
			}
			Apply(data, reply, request.Time);
			request.Status = 200;
			request.Reply = ReplyJson(reply);
		}

		private ReaderRegisterResponse Register(ReaderRegisterData d, bool hashOk)
		{
			var reply = new ReaderRegisterResponse();
			Reader reader = null;
			if (!hashOk)
				reply.ResponseCode = ReaderRegisterResponse.ResponseCodes.Fail;
			else if (d.ModeID < 0 || d.ModeID > 2)
				reply.ResponseCode = ReaderRegisterResponse.ResponseCodes.UnrecognisedModeID;
			else if (!string.IsNullOrEmpty(d.UID) && !_readers.TryGetValue(d.UID, out reader))
				reply.ResponseCode = ReaderRegisterResponse.ResponseCodes.UnrecognisedUID;
			else
			{
				// A known reader keeps its UID, and its site when it names none; a site not seen before is
				// opened under the reader's location.
				var siteUid = !string.IsNullOrEmpty(d.SiteUID) ? d.SiteUID : reader?.SiteUID ?? NewUID();
				Site site;
				if (!_sites.TryGetValue(siteUid, out site))
					site = new Site { SiteUID = siteUid, SiteName = d.Location };
				reply.ResponseCode = ReaderRegisterResponse.ResponseCodes.Success;
				reply.UID = reader?.UID ?? NewUID();
				reply.SiteUID = site.SiteUID;
				reply.SiteName = site.SiteName;
				reply.CompanyName = site.CompanyName;
			}
			return reply;
		}

		private UnitPingResponse PingUnit(UnitPingData d, bool hashOk)
		{
			var reply = new UnitPingResponse();
			if (!hashOk)
				reply.ResponseCode = UnitPingResponse.ResponseCodes.Fail;
			else if (!IsReader(d.ReaderUID))
				reply.ResponseCode = UnitPingResponse.ResponseCodes.UnrecognisedReaderUID;
			else
			{
				// The unit is found by its UID, else by type, model and serial number; a new one gets a UID.
				Unit unit;
				if (string.IsNullOrEmpty(d.UnitUID) || !_units.TryGetValue(d.UnitUID, out unit))
					unit = _units.Values.FirstOrDefault(u => u.DeviceType == d.DeviceType && u.DeviceModel == d.DeviceModel && u.SerialNumber == d.SerialNumber);
				reply.ResponseCode = UnitPingResponse.ResponseCodes.Success;
				reply.UnitUID = unit?.UnitUID ?? NewUID();
				reply.RequireAttention = !d.InCompliance || d.InAlarm ? 1 : 0;
			}
			return reply;
		}

		/// <summary>
		/// A live reading (RemoteLog or RemoteLogNoGPS) needs a serial number; D and GPS, when given, must be as the app writes them.
		/// </summary>
		private void AnswerLive(Request request)
		{
			JObject log = null;
			try
			{
				log = JToken.Parse(request.Body) as JObject;
			}
			catch (JsonException)
			{
			}
			var serial = log?["serial"]?.Type == JTokenType.String ? (string)log["serial"] : null;
			var d = log?["D"];
			var gps = log?["GPS"];
			DateTime time;
			request.Status = 400;
			if (string.IsNullOrEmpty(serial))
				request.Reply = "A live reading needs a serial";
			else if (d != null && (d.Type != JTokenType.String || !DateTime.TryParseExact((string)d, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out time)))
				request.Reply = "D is not dd/MM/yyyy HH:mm:ss";
			else if (gps != null && !(gps is JArray a && a.Count == 2 && a.All(v => v.Type == JTokenType.Float || v.Type == JTokenType.Integer)))
				request.Reply = "GPS is not a latitude and longitude";
			else
			{
				Apply(log, null, request.Time);
				request.Status = 200;
				request.Reply = ReplyJson(new { serial = serial, count = _liveLogs.Count(l => (string)l["serial"] == serial) });
			}
		}

		/// <summary>
		/// Stores what a request changed; used as the requests come and when an earlier run's file is read back.
		/// </summary>
		private void Apply(object data, object reply, DateTime time)
		{
			switch (data)
			{
				case ReaderRegisterData d:
					var registered = (ReaderRegisterResponse)reply;
					if (registered.ResponseCode != ReaderRegisterResponse.ResponseCodes.Success)
						return;
					if (!_sites.ContainsKey(registered.SiteUID))
						_sites[registered.SiteUID] = new Site { SiteUID = registered.SiteUID, SiteName = registered.SiteName, CompanyName = registered.CompanyName };
					Reader reader;
					if (!_readers.TryGetValue(registered.UID, out reader))
						_readers[registered.UID] = reader = new Reader { UID = registered.UID, Registered = time };
					reader.SiteUID = registered.SiteUID;
					reader.ModeID = d.ModeID;
					reader.Location = d.Location;
					reader.AlertEmail = d.AlertEmail;
					reader.AlertSMS = d.AlertSMS;
					reader.RealTimeURL = d.RealTimeURL;
					reader.EnforcerSerialNumber = d.EnforcerSerialNumbver;
					reader.EMail = d.EMail;
					reader.Phone = d.Phone;
					break;
				case ReaderPingData d:
					if (((ReaderPingResponse)reply).ResponseCode != ReaderPingResponse.ResponseCodes.Success)
						return;
					var pinged = _readers[d.UID];
					pinged.LastPing = time;
					pinged.OnBattery = d.OnBattery;
					pinged.GasExpireDate = d.GasExpireDate;
					break;
				case UnitPingData d:
					var unitReply = (UnitPingResponse)reply;
					if (unitReply.ResponseCode != UnitPingResponse.ResponseCodes.Success)
						return;
					Unit unit;
					if (!_units.TryGetValue(unitReply.UnitUID, out unit))
						_units[unitReply.UnitUID] = unit = new Unit { UnitUID = unitReply.UnitUID };
					unit.ReaderUID = d.ReaderUID;
					unit.DeviceType = d.DeviceType;
					unit.DeviceModel = d.DeviceModel;
					unit.SerialNumber = d.SerialNumber;
					unit.User = d.User;
					unit.InCompliance = d.InCompliance;
					unit.InAlarm = d.InAlarm;
					unit.LastPing = time;
					break;
				case EventLogData d:
					if (((EventLogResponse)reply).ResponseCode == EventLogResponse.ResponseCodes.Success)
						_events.Add(d);
					break;
				case HealthData d:
					if (((HealthResponse)reply).ResponseCode == HealthResponse.ResponseCodes.Success)
						_health.Add(d);
					break;
				case JObject log:
					_liveLogs.Add(log);
					break;
			}
		}

		private bool IsReader(string uid)
		{
			return !string.IsNullOrEmpty(uid) && _readers.ContainsKey(uid);
		}

		private static string NewUID()
		{
			return Guid.NewGuid().ToString();
		}

		/// <summary>
		/// The reply is a plain JSON object, which Communicator.SanitizeResult leaves alone; quotes and
		/// backslashes inside strings go as \u0022 and \u005c.
		/// </summary>
		private static string ReplyJson(object reply)
		{
			var settings = new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml };
			return JsonConvert.SerializeObject(reply, settings).Replace("\\\\", "\\u005c");
		}

		/// <summary>
		/// Appends the request as one JSON line; a body or reply that is JSON is kept as JSON.
		/// </summary>
		private void Append(Request request)
		{
			var line = new JObject
			{
				["Time"] = request.Time,
				["Method"] = request.Method,
				["Path"] = request.Path,
				["Route"] = request.Route,
				["Status"] = request.Status,
				["HashOk"] = request.HashOk,
				["Body"] = AsJson(request.Body),
				["Reply"] = AsJson(request.Reply)
			};
			File.AppendAllText(LogFile, line.ToString(Formatting.None) + "\n");
		}

		private static JToken AsJson(string text)
		{
			try
			{
				return JToken.Parse(text);
			}
			catch (JsonException)
			{
				return new JValue(text);
			}
		}

		/// <summary>
		/// Reads back the requests an earlier run stored in the folder and applies the answered ones.
		/// </summary>
		private void Load()
		{
			if (!File.Exists(LogFile))
				return;
			foreach (var text in File.ReadAllLines(LogFile))
			{
				if (text.Trim().Length == 0)
					continue;
				var line = JObject.Parse(text);
				var request = new Request
				{
					Time = (DateTime)line["Time"],
					Method = (string)line["Method"],
					Path = (string)line["Path"],
					Route = (string)line["Route"],
					Status = (int)line["Status"],
					HashOk = (bool?)line["HashOk"],
					Body = AsText(line["Body"]),
					Reply = AsText(line["Reply"])
				};
				_requests.Add(request);
				if (request.Status != 200)
					continue;
				if (request.Route == LiveRoute)
					Apply(line["Body"], null, request.Time);
				else
					Apply(line["Body"].ToObject(Routes[request.Route][0]), line["Reply"].ToObject(Routes[request.Route][1]), request.Time);
			}
		}

		private static string AsText(JToken token)
		{
			return token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
		}

		#endregion
	}
}
