/*
 * Builds a capture-history append request from one capture's details, serializes it to JSON, and
 * delivers it to the station service. If the service's message window exists, the JSON goes as a
 * control message. Otherwise the station executable next to this assembly is launched with the
 * JSON as a quoted argument. Delivery failures are swallowed, and every return path gives an
 * already completed task.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Velretra.Base;
using Velretra.Messaging;
using Velretra.Messaging.Infrastructure;
using Velretra.Model;
using Process = System.Diagnostics.Process;

namespace Velretra.VelretraGIF.Model
{
	public class CaptureHistorySender
	{
		private readonly WindowMessageClient messageClient =
			new WindowMessageClient(MessagingConstants.ServiceNameForGyStation);

		public virtual Task Send(
			bool isTeams,
			string teamName,
			HistoryCaptureType captureType,
			string velretraUrl,
			string videoFilePath,
			DateTimeOffset captureTime,
			TimeSpan videoDuration,
			int width,
			int height,
			double scale,
			CaptureMetadata metadata)
		{
			// Teams captures are filed under the Teams variant of the history app.
			var hostApp = isTeams ? HistoryAppVariant.InstantReplayTeams : HistoryAppVariant.InstantReplay;
			var request = new AppendCaptureHistoryRequest
			{
				AppVariant = hostApp,
				TeamName = teamName,
				CaptureType = captureType,
				VelretraURL = velretraUrl,
				FilePath = videoFilePath,
				CaptureTime = captureTime,
				VideoDuration = videoDuration,
				Width = width,
				Height = height,
				Scale = scale,
				Metadata = metadata
			};

			var json = request.ToJSON();

			if (!messageClient.DoesWindowMessageServiceExist())
			{
				var pathProvider = new PathProvider();
				var stationPath = Path.Combine(pathProvider.GetAssemblyContainingDirectory(), "GyStation.exe");

				// Without the station executable nothing can receive the record, so it is dropped
				// silently.
				if (!File.Exists(stationPath))
					return Task.CompletedTask;

				try
				{
					// The process is started but not awaited; disposing releases only this handle,
					// not the launched program.
					using (var process = new Process())
					{
						process.StartInfo.Arguments =
							"/append_capture_history {0}".With(QuoteArgument(json));
						process.StartInfo.FileName = stationPath;
						process.StartInfo.CreateNoWindow = true;
						process.StartInfo.UseShellExecute = false;
						process.StartInfo.RedirectStandardOutput = true;
						process.Start();
					}
				}
				catch (Exception) { }

				return Task.CompletedTask;
			}

			try
			{
				var message = new ControlMessage(ControlMessageType.AppendCaptureHistory, json);
				messageClient.SendControlMessage(message);
			}
			catch (Exception) { }

			return Task.CompletedTask;
		}

		private static string QuoteArgument(string value)
		{
			// Follows Windows argument quoting: backslashes before a quote are doubled and the
			// quote escaped, so a\"b becomes a\\\"b.
			var escaped = Regex.Replace(value ?? string.Empty, "(\\\\*)\"", m => m.Groups[1].Value + m.Groups[1].Value + "\\\"");
			// Trailing backslashes are doubled so they cannot escape the closing quote added next.
			escaped = Regex.Replace(escaped, "(\\\\+)$", m => m.Groups[1].Value + m.Groups[1].Value);
			return "\"" + escaped + "\"";
		}
	}
}
