/*
 * Downloads one URL into a local file on a background task, exposing progress, average speed and
 * status text through properties that callers can read while the task runs. StartDownload resets
 * the status and starts the task. The task reads the response in fixed-size chunks into the file
 * and refreshes progress and speed at most once per interval. It throws an IOException if fewer
 * bytes arrive than the announced length.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace AOODownloader.UpdateUtils
{
	public class FileDownloader: IDisposable, IProcessProvider
	{
		private const int TIMEOUT = 100000;
		private const int BUFFERSIZE = 8192;
		/// <summary>
		/// In 100 ns DateTime ticks, so 1000000 is 0.1 s between progress and speed refreshes.
		/// </summary>
		private const long UPDATESPEEDTICK = 1000000;
		private const double  SECONDS_PER_TICK = 0.0000001f;

		public string Url { get; private set; }
		public string FilePath { get; private set; }

		public Task RunningTask { get; private set; }
		/// <summary>
		/// Also true when the task ended with an exception, because Task.IsCompleted counts faulted
		/// tasks too.
		/// </summary>
		public bool IsCompleted => RunningTask != null && RunningTask.IsCompleted;
		public bool Running => RunningTask != null;

		public string FileETag { get; private set; }
		/// <summary>
		/// Stays -1 until a response arrives, then takes the response's ContentLength, which is -1
		/// when the server sends no length.
		/// </summary>
		public long TotalLength { get; private set; } = -1;
		public long BytesReceived { get; private set; } = 0;

		public float Process { get; private set; } = 0;
		public string LeftTip { get; private set; } = string.Empty;
		public string RightTip { get; private set; } = string.Empty;

		public double AverageSpeed { get; private set; } = 0;
		public bool IsProvider { get; private set; } = false;

		public FileDownloader(bool isProvider)
		{
			this.IsProvider=isProvider;
		}
		public FileDownloader():this(false)
		{
		}

		~FileDownloader()
		{
			this.Dispose();
		}
		public void Dispose()
		{
			if(RunningTask!=null)
			{
				RunningTask.Dispose();
				RunningTask=null;
			}
		}

		public void StartDownload(string url, string filePath)
		{
			Process=0;
			LeftTip="Download start";
			RightTip=string.Empty;

			Url=url;
			FilePath=filePath;

			// Every property below is written from a pool thread while callers may read it
			// concurrently.
			RunningTask=Task.Run(() =>
			{
				LeftTip="Downloading "+Path.GetFileName(filePath);
				#region file download
				HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
				request.Timeout = TIMEOUT;
				HttpWebResponse response = (HttpWebResponse)request.GetResponse();
				TotalLength = response.ContentLength;
				FileETag=response.GetResponseHeader("ETag");
				// With an unknown or zero length the file is never created, and only the response
				// is closed.
				if(0<TotalLength)
				{
					Stream outStream = null;
					Stream readStream = null;
					try
					{
						outStream = new FileStream(FilePath,FileMode.Create);
						readStream = response.GetResponseStream();
						this.BytesReceived=0;

						float factor = 1f/TotalLength;
						// Counts bytes received since the last refresh, despite its name.
						long deltaTicks = 0;
						long lastTicks = DateTime.UtcNow.Ticks;
						long diffTicks = lastTicks+UPDATESPEEDTICK;

						byte[] buffer = new byte[BUFFERSIZE];
						int recordCount = 0;

						while(0<(recordCount=readStream.Read(buffer,0,buffer.Length)))
						{
							outStream.Write(buffer,0,recordCount);
							BytesReceived+=recordCount;
							deltaTicks+=recordCount;

							long nowTicks = DateTime.UtcNow.Ticks;
							if(nowTicks>diffTicks)
							{
								Process=BytesReceived*factor;
								// Example: 524288 bytes over 5000000 ticks gives timeDiff 0.5 and
								// AverageSpeed 1048576 bytes per second.
								double timeDiff = (nowTicks-lastTicks) * SECONDS_PER_TICK;
								AverageSpeed = deltaTicks/timeDiff;
								deltaTicks=0;
								lastTicks = nowTicks;
								diffTicks = lastTicks+UPDATESPEEDTICK;
								// Only providers get a speed text; otherwise RightTip stays empty.
								if(IsProvider)
								{
									RightTip = Utils.ByteLengthDesc(AverageSpeed)+"/s";
								}
							}
						}
						// A connection closed early can end the loop as the end of the body does.
						if(BytesReceived<TotalLength)
						{
							throw new IOException($"{Url}: {BytesReceived} of {TotalLength} bytes received");
						}
						// Reached only when the whole body was read.
						Process=1;
						LeftTip="Download finish";
						RightTip=string.Empty;
					}
					finally
					{
						if(outStream!=null)
						{
							// Flushing before closing pushes buffered bytes to the file even when
							// the loop threw.
							outStream.Flush();
							outStream.Close();
							outStream = null;
						}
						if(readStream!=null)
						{
							readStream.Close();
							readStream = null;
						}
					}
				}
				response.Close();
				response.Dispose();
				#endregion
			});
		}
	}
}
