/*
 * Tracks whether the configured server answers by sending a HEAD request with a 5-second timeout
 * every 30 seconds, and raises ConnectionChanged when the result flips. Only one request runs at a
 * time: a check started while another is in flight awaits that one instead. When the application
 * reports no internet connection, the result is forced to false.
 */
using RenlaVio;
using HtmlAgilityPack;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;


namespace Prilatix.Services
{
	class ServerAvailabilityService
	{
		HttpClient _client;
		CancellationTokenSource _cts;
		private bool _hasConnection;
		Task<HttpResponseMessage> _task;
		string URL;
		System.Timers.Timer _timer;

		public event EventHandler<bool> ConnectionChanged;

		public bool HasConnection
		{
			get
			{
				if (PrilatixApplication.PrilatixInstance != null && !PrilatixApplication.PrilatixInstance.HasInternetConnection)
				{
					if (_hasConnection)
					{
						_hasConnection = false;
						ConnectionChanged?.Invoke(this, false);
					}
					return false;
				}
				return _hasConnection;
			}
			// Every result restarts the 30-second timer, so a manual check postpones the next
			// periodic one.
			private set
			{
				_timer.Stop();
				_timer.Start();
				if (_hasConnection != value)
				{
					_hasConnection = value;
					ConnectionChanged?.Invoke(this, value);
				}
			}
		}

		public ServerAvailabilityService()
		{
			Inittialize();
		}

		void Inittialize()
		{
			_cts = new CancellationTokenSource();
			_client = new HttpClient
			{
				Timeout = TimeSpan.FromSeconds(5)
			};
			_timer = new System.Timers.Timer(30000)
			{
				AutoReset = true,
				Enabled = true,
			};
			_timer.Elapsed += _timer_Elapsed;
			_timer.Start();
			SetUrl();
		}

		async void _timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			int retryCount = 1;
			// Makes up to four attempts per tick: retryCount reaches 4 after the third failure,
			// and the fourth failure breaks out of the loop.
			while (!await CheckConnection())
			{
				if (retryCount > 3)
				{
					break;
				}
				retryCount++;
			}
		}

		public void CancelTask()
		{
			lock (_cts)
			{
				_cts.Cancel();
			}
		}

		public async Task<bool> CheckConnection()
		{
			HttpResponseMessage response;
			try
			{
				response = await StartTask();
			}
			catch (InvalidOperationException ex)
			{
				// Another check is in flight, so this one shares its response.
				try
				{
					response = await _task;
				}
				catch
				{
					return HasConnection = false;
				}
			}
			catch (Exception ex)
			{
				return HasConnection = false;
			}
			// Unauthorized still counts as reachable because the server answered. Timeouts,
			// cancellation and other errors count as unreachable.
			return HasConnection = (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Unauthorized);
		}

		public void SetUrl()
		{
			// Falls back to a default host when no server is configured; the device-version query
			// is appended in either case.
			URL = PrilatixApp.Config?.Server;
			if (string.IsNullOrWhiteSpace(URL))
			{
				URL = "https://serviceportal.example/";
			}
			else
			{
				URL = Connection.GetServerProtocol(URL, false);
			}
			URL += "mdevice.php?command=getdeviceversion";
		}

		Task<HttpResponseMessage> StartTask()
		{
			lock (_cts)
			{
				if (_task != null && !_task.IsCompleted)
				{
					throw new InvalidOperationException("Task is already running.");
				}

				_cts.Cancel();
				_cts = new CancellationTokenSource();
				var e = new HttpRequestMessage(HttpMethod.Head, URL);
				_task = _client.SendAsync(e, _cts.Token);
				return _task;
			}
		}
	}
}
