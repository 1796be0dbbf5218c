/*
 * Runs an FFmpeg executable kept under StreamingAssets to read video metadata, render a JPEG
 * thumbnail and extract mono PCM audio, then turns that audio into peak waveforms and Unity
 * textures. Most process-running methods build an argument string with QuoteArg and start FFmpeg
 * with redirected pipes. They wait through WaitForExitAsync under a token from CreateTimeoutCts,
 * which links the caller's token with a timer. When that wait or a stdout copy is stopped,
 * KillProcessSafe ends the process and ThrowTimeoutOrCancel reports it as a cancellation or a
 * timeout. Waveform methods reduce samples to one peak per bucket, and the texture methods draw
 * those peaks as vertical bars around a center row.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SymeVex.Content.FFmpeg
{
	public static class FFmpegHelper
	{
		// スレッド数は1プロセスあたり2、並列プロセス数は1〜8
		public const int ThreadsPerProcess = 2;
		/// <summary>
		/// Worked values: 8 logical processors give (8 - 2) / 2 = 3; 2 or 3 processors give 0 and
		/// clamp up to 1; 20 or more give at least 9 and clamp down to 8.
		/// </summary>
		public static readonly int MaxParallelProcesses = Mathf.Clamp((Environment.ProcessorCount - 2) / 2, 1, 8);

		// FFmpeg実行パス（StreamingAssets配下）
		public static string GetFFmpegPath()
		{
			// The relative part always names the Windows subfolder and ffmpeg.exe, on every
			// platform.
			return Path.Combine(Application.streamingAssetsPath, "FFmpeg/Windows/ffmpeg.exe");
		}

		// FFmpeg実行ファイルの存在確認（非絶対パスはPATH上を解決）
		public static bool FFmpegExecutableExists()
		{
			string file = GetFFmpegPath();

			// An absolute path is checked directly, and the PATH scan below runs only when the
			// combined path comes back relative.
			if (Path.IsPathRooted(file))
			{
				return File.Exists(file);
			}
			// A missing PATH variable becomes an empty string, and the single empty entry that
			// Split yields is skipped by the whitespace check.
			string pathsEnv = Environment.GetEnvironmentVariable("PATH") ?? "";
			string[] pathParts = pathsEnv.Split(Path.PathSeparator);

			foreach (string path in pathParts)
			{
				if (string.IsNullOrWhiteSpace(path))
				{
					continue;
				}
				// Path.Combine throws ArgumentException for an entry with invalid path characters,
				// so that entry is skipped and the search goes on to the next one.
				try
				{
					string fullPath = Path.Combine(path.Trim(), file);
					if (File.Exists(fullPath))
					{
						return true;
					}
				}
				catch (ArgumentException)
				{
				}
			}
			return false;
		}

		/// <summary>
		/// コマンドライン引数用に文字列をクォートする。
		/// 引数として渡すパスにスペースがある場合はダブルクォートで囲む必要がある。
		/// </summary>
		private static string QuoteArg(string path)
		{
			// Embedded double quotes become backslash-quote, so the whole value stays one argument
			// token; for example a"b becomes "a\"b" with its outer quotes.
			return $"\"{path.Replace("\"", "\\\"")}\"";
		}

		/// <summary>外部の token（タブ閉じなど）と生成タイムアウトを束ねたCTS。呼び出し側でusingする。</summary>
		private static CancellationTokenSource CreateTimeoutCts(
			CancellationToken token, int timeoutSeconds)
		{
			// The linked source fires when either the caller's token fires or its own timer
			// elapses. Callers wrap it in using so the timer and the link registration are
			// released.
			CancellationTokenSource cts =
				CancellationTokenSource.CreateLinkedTokenSource(token);

			// A timeoutSeconds of 0 or less sets no timer, so only the caller's token can stop the
			// wait.
			if (timeoutSeconds > 0)
			{
				cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
			}

			return cts;
		}

		/// <summary>
		/// プロセスの終了を目標時間まで待つ。
		/// WaitForExit はCancellationToken対応オーバーロードがないため、
		/// 短い単位での Exited ポーリングをバックグラウンドで回し、cancellation を確認する。
		/// </summary>
		private static async Task<bool> WaitForExitAsync(
			Process process, CancellationToken linkedToken)
		{
			// Blocking WaitForExit polls run on a thread-pool thread in 100 ms slices, so a
			// cancellation is seen within about 100 ms. Returns true once the process exits, or
			// false on cancel with the process still running, leaving the kill to the caller.
			return await Task.Run(() =>
			{
				while (!process.WaitForExit(100))
				{
					if (linkedToken.IsCancellationRequested)
					{
						return false;
					}
				}
				return true;
			});
		}

		/// <summary>
		/// プロセスを強制終了する。
		/// HasExited / WaitForExit 後の例外や Kill失敗時のログ出力の定型処理。
		/// Win32Exception は console ログに出るのでログを残す。
		/// </summary>
		private static void KillProcessSafe(Process process)
		{
			try
			{
				// InvalidOperationException comes when no process is associated, or when it ends
				// between the HasExited check and Kill; either way there is nothing left to stop.
				if (!process.HasExited)
				{
					process.Kill();
				}
			}
			catch (InvalidOperationException)
			{
			}
			catch (System.ComponentModel.Win32Exception e)
			{
				Debug.LogError($"[FFmpegHelper] プロセスKillに失敗: {e}");
			}

			try
			{
				// Waits up to three seconds so the killed process is gone before the caller's
				// using block disposes it; the bool result is ignored.
				process.WaitForExit(3000);
			}
			catch (InvalidOperationException)
			{
			}
			catch (System.ComponentModel.Win32Exception e)
			{
				Debug.LogWarning($"[FFmpegHelper] Kill後の終了待機に失敗: {e}");
			}
		}

		private static void ThrowTimeoutOrCancel(
			CancellationToken token, int timeoutSeconds)
		{
			// The caller's own token is checked, not the linked one: if it fired, this is a
			// cancellation, otherwise only the timer can have fired. Both branches throw, so
			// callers need no return after this call.
			if (token.IsCancellationRequested)
			{
				throw new OperationCanceledException(token);
			}
			throw new TimeoutException($"FFmpeg timed out after {timeoutSeconds}s");
		}

		// 動画情報取得
		public static async Task<VideoInfo> GetVideoInfo(
			string inputPath, CancellationToken token = default, int timeoutSeconds = 30)
		{
			string ffmpegPath = GetFFmpegPath();

			if (!FFmpegExecutableExists())
			{
				throw new FileNotFoundException($"FFmpeg not found: {ffmpegPath}");
			}

			// -threads ... -i ... 形式
			string args = $"-threads {ThreadsPerProcess} -i {QuoteArg(inputPath)}";

			ProcessStartInfo psi = new ProcessStartInfo
			{
				FileName = ffmpegPath,
				Arguments = args,
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};

			using (CancellationTokenSource timeoutCts =
				CreateTimeoutCts(token, timeoutSeconds))
			{
				CancellationToken linkedToken = timeoutCts.Token;

				using (Process process = new Process { StartInfo = psi })
				{
					process.Start();

					// stderr の読み出し・終了待機ともに、呼び出し元の
					// スレッドをブロックしないよう Task に包んで await する
					Task<string> stderrTask = process.StandardError.ReadToEndAsync();

					// The stderr read was started before this wait so FFmpeg is not left blocked
					// on a full stderr pipe while the wait runs.
					if (!await WaitForExitAsync(process, linkedToken))
					{
						KillProcessSafe(process);
						ThrowTimeoutOrCancel(token, timeoutSeconds);
					}

					// After the exit the pipe closes, so awaiting stderrTask yields the whole text
					// for parsing.
					return ParseVideoInfo(await stderrTask);
				}
			}
		}

		// ffmpeg -i の出力から情報をパース
		private static VideoInfo ParseVideoInfo(string output)
		{
			VideoInfo info = new VideoInfo();

			// Duration: 00:03:45.32
			Match durationMatch = Regex.Match(output, @"Duration: (\d{2}):(\d{2}):(\d{2})\.(\d{2})");
			// Example: "Duration: 00:03:45.32" gives (0*3600 + 3*60 + 45) * 1000 + 32 * 10 =
			// 225320 ms; the fourth group is hundredths, hence the factor 10. Without a match, as
			// with "Duration: N/A", DurationMs stays 0.
			if (durationMatch.Success)
			{
				int hours = int.Parse(durationMatch.Groups[1].Value);
				int minutes = int.Parse(durationMatch.Groups[2].Value);
				int seconds = int.Parse(durationMatch.Groups[3].Value);
				int ms = int.Parse(durationMatch.Groups[4].Value);
				info.DurationMs = ((hours * 3600 + minutes * 60 + seconds) * 1000) + (ms * 10);
			}

			// Video: h264 (High) (avc1 / 0x31637661), yuv420p(tv, bt709), 1280x720 [SAR 1:1 DAR 16:9], 2764 kb/s, 30 fps
			// より柔軟なパターン
			Match resolutionMatch = Regex.Match(output, @"Stream #\d+:\d+.*Video: (\w+).*?,\s(\d{1,5})x(\d{1,5}).*?([\d.]+) fps");
			// The pattern matches within one line, since '.' does not cross newlines: the codec
			// word after "Video: ", the first ", WxH" of 1 to 5 digits each, then the number
			// before " fps". The sample line above yields h264, 1280, 720 and 30.
			if (resolutionMatch.Success)
			{
				info.CodecName = resolutionMatch.Groups[1].Value;
				info.Width = int.Parse(resolutionMatch.Groups[2].Value);
				info.Height = int.Parse(resolutionMatch.Groups[3].Value);
				// float.Parse uses the invariant culture, so "29.97" parses the same on a locale
				// with a comma decimal separator.
				info.Fps = float.Parse(resolutionMatch.Groups[4].Value, CultureInfo.InvariantCulture);
			}
			else
			{
				// 分けてパース
				Match videoStreamMatch = Regex.Match(output, @"Stream #\d+:\d+.*Video: (\w+).*?,\s(\d{1,5})x(\d{1,5})");
				// In this fallback the fps search runs over the whole output on its own, so the
				// value can come from any line holding "N fps".
				Match fpsMatch = Regex.Match(output, @"([\d.]+) fps");

				if (videoStreamMatch.Success)
				{
					info.CodecName = videoStreamMatch.Groups[1].Value;
					info.Width = int.Parse(videoStreamMatch.Groups[2].Value);
					info.Height = int.Parse(videoStreamMatch.Groups[3].Value);
				}

				if (fpsMatch.Success)
				{
					info.Fps = float.Parse(fpsMatch.Groups[1].Value, CultureInfo.InvariantCulture);
				}
			}

			// Fpsが取れなかった場合はデフォルト値
			if (info.Fps == 0)
			{
				// Only Fps gets a fallback, whether nothing matched or the parsed value was
				// exactly 0; Width and Height stay 0 and CodecName stays null.
				info.Fps = 30;
			}

			return info;
		}

		// サムネイル生成
		public static async Task GenerateThumbnail(
			string inputPath, string outputPath, long timeMs, int width, int height,
			CancellationToken token = default, int timeoutSeconds = 30)
		{
			string ffmpegPath = GetFFmpegPath();

			if (!FFmpegExecutableExists())
			{
				throw new FileNotFoundException($"FFmpeg not found: {ffmpegPath}");
			}

			// Example: timeMs 1500 gives 1.5, written with the F3 format as 1.500.
			double seconds = timeMs / 1000.0;

			// 一時ファイルに書き出してから出力先へ置き換える
			string tempPath = $"{outputPath}.{Guid.NewGuid():N}.tmp.jpg";

			// -ss before -i seeks the input before decoding. -vframes 1 writes a single frame and
			// -an drops audio. The scale filter fits the frame inside width by height while
			// keeping its aspect, so 1920x1080 into 320x320 becomes 320x180. -q:v 2 asks for high
			// JPEG quality and -y overwrites. The GUID in the temp name keeps runs for the same
			// output apart.
			string args =
				$"-filter_threads {ThreadsPerProcess} " +
				$"-ss {seconds:F3} -threads {ThreadsPerProcess} -i {QuoteArg(inputPath)} " +
				"-vframes 1 -an " +
				$"-vf \"scale={width}:{height}:force_original_aspect_ratio=decrease\" " +
				"-q:v 2 -y " + QuoteArg(tempPath);

			ProcessStartInfo psi = new ProcessStartInfo
			{
				FileName = ffmpegPath,
				Arguments = args,
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};

			using (CancellationTokenSource timeoutCts =
				CreateTimeoutCts(token, timeoutSeconds))
			{
				CancellationToken linkedToken = timeoutCts.Token;

				using (Process process = new Process { StartInfo = psi })
				{
					string errorOutput = "";
					// The handler appends each non-empty stderr line so failure messages below can
					// include FFmpeg's own text.
					process.ErrorDataReceived += (sender, e) =>
					{
						if (!string.IsNullOrEmpty(e.Data))
						{
							errorOutput += e.Data + "\n";
						}
					};

					try
					{
						process.Start();
						// Must follow Start; it begins the event-driven stderr reads that feed
						// errorOutput.
						process.BeginErrorReadLine();

						// UIスレッドをブロックしないよう Task 化して待つ
						if (!await WaitForExitAsync(process, linkedToken))
						{
							KillProcessSafe(process);
							ThrowTimeoutOrCancel(token, timeoutSeconds);
						}

						// Reached only after the wait returned true, so ExitCode is available
						// here.
						if (process.ExitCode != 0)
						{
							throw new Exception($"FFmpeg failed (exit code {process.ExitCode}):\n{errorOutput}");
						}

						if (!File.Exists(tempPath))
						{
							throw new Exception($"Thumbnail not created:\n{errorOutput}");
						}

						// Runs only after a zero exit code and an existing temp file, so a failed
						// run never reaches ReplaceWithTemp or outputPath.
						AtomicJsonFile.ReplaceWithTemp(tempPath, outputPath);
					}
					finally
					{
						// Runs on success, failure and cancellation alike. An IOException on
						// delete is only logged so it does not hide an exception already in
						// flight.
						try
						{
							if (File.Exists(tempPath))
							{
								File.Delete(tempPath);
							}
						}
						catch (IOException ex)
						{
							Debug.LogWarning($"[FFmpegHelper] 一時サムネの削除に失敗: {tempPath}\n{ex}");
						}
					}
				}
			}
		}

		// FFmpeg利用可否チェック
		public static bool IsFFmpegAvailable()
		{
			try
			{
				// Any exception from the existence check becomes false.
				return FFmpegExecutableExists();
			}
			catch
			{
				return false;
			}
		}

		// FFmpegバージョン取得
		public static async Task<string> GetFFmpegVersion()
		{
			string ffmpegPath = GetFFmpegPath();

			if (!FFmpegExecutableExists())
			{
				// Unlike the other process methods, a missing executable yields this text instead
				// of an exception.
				return "FFmpeg not found";
			}

			ProcessStartInfo psi = new ProcessStartInfo
			{
				FileName = ffmpegPath,
				Arguments = "-version",
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true
			};

			// There is no token or timeout here; stdout is read to its end first, then the exit is
			// awaited on a pool thread.
			using (Process process = Process.Start(psi))
			{
				string output = await process.StandardOutput.ReadToEndAsync();
				await Task.Run(() => process.WaitForExit());
				// Only the text before the first '\n' is returned; empty output gives an empty
				// string.
				return output.Split('\n')[0];
			}
		}

		// 動画から音声波形データを簡易取得（16-bit signed、8kHz mono）
		public static async Task<float[]> GenerateWaveformData(
			string inputPath, int samplesCount = 512, CancellationToken token = default,
			int timeoutSeconds = 30)
		{
			string ffmpegPath = GetFFmpegPath();

			if (!FFmpegExecutableExists())
			{
				throw new FileNotFoundException($"FFmpeg not found: {ffmpegPath}");
			}

			// 低サンプルレートに変換して波形データを生成
			// 8kHz の 16-bit mono PCM を出力
			const int sampleRateHz = 8000;

			// s16le mono at 8000 Hz means each 2 bytes on stdout is one little-endian signed
			// sample, 16000 bytes per second of audio.
			string args = $"-i {QuoteArg(inputPath)} -f s16le -ac 1 -ar {sampleRateHz} pipe:1";

			ProcessStartInfo psi = new ProcessStartInfo
			{
				FileName = ffmpegPath,
				Arguments = args,
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};

			using (CancellationTokenSource timeoutCts =
				CreateTimeoutCts(token, timeoutSeconds))
			{
				CancellationToken linkedToken = timeoutCts.Token;

				using (Process process = new Process { StartInfo = psi })
				{
					process.Start();

					// stderr/stdoutのデッドロック回避のため非同期待機（cancellation対応）
					Task<string> stderrTask = process.StandardError.ReadToEndAsync();
					using (MemoryStream memoryStream = new MemoryStream())
					{
						try
						{
							// The copy uses the linked token, so a timeout or cancel during the
							// read lands in the catch below. stderr is already being read so
							// neither pipe fills.
							await process.StandardOutput.BaseStream.CopyToAsync(memoryStream, linkedToken);
						}
						catch (OperationCanceledException)
						{
							KillProcessSafe(process);
							ThrowTimeoutOrCancel(token, timeoutSeconds);
						}
						// stdout has closed by now; stderr is drained, then the exit wait uses the
						// same linked token.
						await stderrTask;
						if (!await WaitForExitAsync(process, linkedToken))
						{
							KillProcessSafe(process);
							ThrowTimeoutOrCancel(token, timeoutSeconds);
						}
						byte[] pcmData = memoryStream.ToArray();

						Debug.Log($"[FFmpeg] Waveform PCM data: {pcmData.Length} bytes");

						// 先頭と中間のサンプル値をログ出力
						if (pcmData.Length >= 10)
						{
							string firstSamples = "";
							for (int i = 0; i < 5; i++)
							{
								// Low byte first, high byte shifted by 8, and the cast to short
								// restores the sign: bytes 0x00 and 0x80 give 0x8000, which is
								// -32768.
								short sample = (short)(pcmData[i * 2] | (pcmData[i * 2 + 1] << 8));
								firstSamples += $"{sample}, ";
							}
							Debug.Log("[FFmpeg] First 5 samples: " + firstSamples);

							// This is a sample index: bytes / 4 is half the sample count, so it
							// points at the middle sample and is doubled again below to get a byte
							// offset.
							int midIndex = pcmData.Length / 4;
							string midSamples = "";
							for (int i = 0; i < 5; i++)
							{
								int idx = (midIndex + i) * 2;
								if (idx + 1 < pcmData.Length)
								{
									short sample = (short)(pcmData[idx] | (pcmData[idx + 1] << 8));
									midSamples += $"{sample}, ";
								}
							}
							Debug.Log($"[FFmpeg] Mid samples (at {midIndex}): {midSamples}");
						}

						// サンプル数が少ない場合は空データを返す
						if (pcmData.Length < 4)
						{
							// Under 4 bytes, fewer than two samples, the result is samplesCount
							// zeros.
							return new float[samplesCount];
						}

						int totalSrcSamples = pcmData.Length / 2;
						// Example: 10 s of audio is 80000 samples; with 512 buckets that is 156
						// each, covering 79872 samples, so the last 128 are not read. With fewer
						// samples than buckets the floor is 0 and Max makes it 1, so bucket i
						// takes sample i and later buckets stay 0.
						int samplesPerOutput = Math.Max(1, totalSrcSamples / samplesCount);

						float[] waveform = new float[samplesCount];

						// 各区間の絶対値の最大を採用
						for (int i = 0; i < samplesCount; i++)
						{
							int srcStart = i * samplesPerOutput;
							int srcEnd = Math.Min(srcStart + samplesPerOutput, totalSrcSamples);
							float sampleMax = 0f;

							for (int j = srcStart; j < srcEnd; j++)
							{
								int idx = j * 2;
								if (idx + 1 >= pcmData.Length) break;

								short sample = (short)(pcmData[idx] | (pcmData[idx + 1] << 8));
								// Dividing by 32768 maps magnitudes to 0..1: -32768 gives exactly
								// 1.0, 16384 gives 0.5.
								float abs = Math.Abs((float)sample) / 32768f;
								if (abs > sampleMax) sampleMax = abs;
							}

							waveform[i] = sampleMax;
						}

						// maxVal feeds only the log line below.
						float maxVal = 0f;
						for (int i = 0; i < waveform.Length; i++)
						{
							if (waveform[i] > maxVal) maxVal = waveform[i];
						}

						Debug.Log($"[FFmpeg] Waveform max value: {maxVal}, samples: {waveform.Length}");

						return waveform;
					}
				} // using Process
			} // using timeoutCts
		}

		// 波形テクスチャを生成
		public static async Task<Texture2D> GenerateWaveformTexture(
			string inputPath, int width = 512, int height = 64,
			Color? waveColor = null, Color? bgColor = null,
			CancellationToken token = default, int timeoutSeconds = 30)
		{
			// width is passed as samplesCount, so each pixel column gets exactly one peak.
			float[] waveform = await GenerateWaveformData(
				inputPath, width, token, timeoutSeconds);

			return CreateWaveformTextureFromData(waveform, width, height, waveColor, bgColor);
		}

		// 波形テクスチャを生成（波形データから）
		public static Texture2D CreateWaveformTextureFromData(
			float[] waveform, int width, int height,
			Color? waveColor = null, Color? bgColor = null)
		{
			Color color1 = waveColor ?? new Color(0.3f, 0.7f, 1f, 1f);
			Color color2 = bgColor ?? new Color(0.1f, 0.1f, 0.1f, 1f);

			Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
			texture.filterMode = FilterMode.Bilinear;

			Color[] pixels = new Color[width * height];
			for (int i = 0; i < pixels.Length; i++)
			{
				pixels[i] = color2; // 背景色
			}

			// 中央線
			int centerY = height / 2;

			// 波形をピクセルに描画
			for (int x = 0; x < width && x < waveform.Length; x++)
			{
				// The peak is scaled by half the height: with height 64, centerY is 32 and a peak
				// of 0.5 gives wave 16, filling rows 16 to 48. A peak of 0 still colors the center
				// row, and a peak of 1.0 reaches row 64, which the bounds check drops.
				int wave = (int)(waveform[x] * centerY);
				int yStart = centerY - wave;
				int yEnd = centerY + wave;

				for (int y = yStart; y <= yEnd; y++)
				{
					if (y >= 0 && y < height)
					{
						pixels[y * width + x] = color1;
					}
				}
			}

			// SetPixels replaces every pixel, and Apply uploads the array to the GPU copy that
			// rendering uses.
			texture.SetPixels(pixels);
			texture.Apply();

			// 波形ピクセル数を数える
			int pixelCount = 0;
			for (int i = 0; i < pixels.Length; i++)
			{
				// Counts pixels that differ from the background, so if waveColor equals bgColor
				// the logged count is 0.
				if (pixels[i] != color2) pixelCount++;
			}

			Debug.Log($"[FFmpeg] Texture created: {width}x{height}, wave pixels: {pixelCount}");

			return texture;
		}

		// 3バンド波形データを生成（Low/Mid/High）
		public static async Task<(float[] lowWaveform, float[] midWaveform, float[] highWaveform)> Generate3BandWaveformData(
			string inputPath, int samplesCount = 512, CancellationToken token = default,
			int timeoutSeconds = 30)
		{
			// 3バンドを並列に生成する
			Task<float[]> lowTask = GenerateFilteredWaveformData(inputPath, "lowpass=f=200", samplesCount, token, timeoutSeconds);
			// The middle band is a 1000 Hz bandpass 1800 Hz wide; the low band keeps content below
			// 200 Hz and the high band keeps content above 2000 Hz.
			Task<float[]> midTask = GenerateFilteredWaveformData(inputPath, "bandpass=f=1000:width_type=h:width=1800", samplesCount, token, timeoutSeconds);
			Task<float[]> highTask = GenerateFilteredWaveformData(inputPath, "highpass=f=2000", samplesCount, token, timeoutSeconds);

			// Each call above has already started its own FFmpeg process, so the three bands run
			// concurrently; WhenAll rethrows if any of them fails.
			await Task.WhenAll(lowTask, midTask, highTask);

			return (await lowTask, await midTask, await highTask);
		}

		// 指定フィルタで波形データを生成
		private static async Task<float[]> GenerateFilteredWaveformData(
			string inputPath, string audioFilter, int samplesCount,
			CancellationToken token, int timeoutSeconds = 30)
		{
			string ffmpegPath = GetFFmpegPath();

			if (!FFmpegExecutableExists())
			{
				throw new FileNotFoundException($"FFmpeg not found: {ffmpegPath}");
			}

			// 8kHz の 16-bit mono PCM を出力
			const int sampleRateHz = 8000;

			// オーディオフィルタでバンド分割
			string args = $"-i {QuoteArg(inputPath)} -af \"{audioFilter}\" -f s16le -ac 1 -ar {sampleRateHz} pipe:1";

			// Same command as GenerateWaveformData with the band filter added, so all three bands
			// come out as 8 kHz mono samples on the same grid.
			ProcessStartInfo psi = new ProcessStartInfo
			{
				FileName = ffmpegPath,
				Arguments = args,
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};

			using (CancellationTokenSource timeoutCts =
				CreateTimeoutCts(token, timeoutSeconds))
			{
				CancellationToken linkedToken = timeoutCts.Token;

				using (Process process = new Process { StartInfo = psi })
				{
					process.Start();

					// stderr の読み出しと FFmpeg の終了待機をUIスレッドをブロックしないよう Task 化して待つ
					Task<string> stderrTask = process.StandardError.ReadToEndAsync();

					using (MemoryStream memoryStream = new MemoryStream())
					{
						try
						{
							await process.StandardOutput.BaseStream.CopyToAsync(memoryStream, linkedToken);
						}
						catch (OperationCanceledException)
						{
							KillProcessSafe(process);
							ThrowTimeoutOrCancel(token, timeoutSeconds);
						}
						await stderrTask;
						if (!await WaitForExitAsync(process, linkedToken))
						{
							KillProcessSafe(process);
							ThrowTimeoutOrCancel(token, timeoutSeconds);
						}

						byte[] pcmData = memoryStream.ToArray();

						if (pcmData.Length < 4)
						{
							return new float[samplesCount];
						}

						// Same bucket-peak reduction as GenerateWaveformData: 80000 samples into
						// 512 buckets uses 156 samples per bucket.
						int totalSrcSamples = pcmData.Length / 2;
						// samplesCount 個の区間に集約
						int samplesPerOutput = Math.Max(1, totalSrcSamples / samplesCount);

						float[] result = new float[samplesCount];

						for (int i = 0; i < samplesCount; i++)
						{
							int srcStart = i * samplesPerOutput;
							int srcEnd = Math.Min(srcStart + samplesPerOutput, totalSrcSamples);
							float sampleMax = 0f;

							for (int j = srcStart; j < srcEnd; j++)
							{
								int idx = j * 2;
								if (idx + 1 >= pcmData.Length) break;

								short sample = (short)(pcmData[idx] | (pcmData[idx + 1] << 8));
								float abs = Math.Abs((float)sample) / 32768f;
								if (abs > sampleMax) sampleMax = abs;
							}

							result[i] = sampleMax;
						}

						return result;
					}
				} // using Process
			} // using timeoutCts
		}

		// 3バンド波形テクスチャを生成（Low=Blue, Mid=Green, High=Red）
		public static Texture2D Create3BandWaveformTexture(
			float[] lowWaveform, float[] midWaveform, float[] highWaveform,
			int width, int height,
			Color? lowColor = null, Color? midColor = null, Color? highColor = null, Color? bgColor = null)
		{
			Color color1 = lowColor ?? new Color(0.2f, 0.4f, 1f, 1f);   // Blue
			Color color2 = midColor ?? new Color(0.2f, 1f, 0.4f, 1f);   // Green
			Color color3 = highColor ?? new Color(1f, 0.4f, 0.2f, 1f);  // Red
			Color bg = bgColor ?? new Color(0.1f, 0.1f, 0.1f, 1f);

			Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
			texture.filterMode = FilterMode.Bilinear;

			Color[] pixels = new Color[width * height];
			for (int i = 0; i < pixels.Length; i++)
			{
				pixels[i] = bg;
			}

			// All three bands share this center row, so their bars overlap and blend.
			int centerY = height / 2;

			// 各バンドを加算合成で重ねる
			DrawWaveformBand(pixels, lowWaveform, width, height, centerY, color1);
			DrawWaveformBand(pixels, midWaveform, width, height, centerY, color2);
			DrawWaveformBand(pixels, highWaveform, width, height, centerY, color3);

			texture.SetPixels(pixels);
			texture.Apply();

			return texture;
		}

		// 1バンド分の波形をピクセル配列に描画
		private static void DrawWaveformBand(Color[] pixels, float[] waveform, int width, int height, int centerY, Color color)
		{
			// Example with defaults: the 0.1 gray background plus half of the low blue (0.2, 0.4,
			// 1) gives (0.2, 0.3, 0.6); adding half of the mid green (0.2, 1, 0.4) gives (0.3,
			// 0.8, 0.8). Alpha is always set to 1.
			for (int x = 0; x < width && x < waveform.Length; x++)
			{
				int wave = (int)(waveform[x] * centerY);
				int yStart = centerY - wave;
				int yEnd = centerY + wave;

				for (int y = yStart; y <= yEnd; y++)
				{
					if (y >= 0 && y < height)
					{
						// The pixel array is row-major, width entries per row.
						int index = y * width + x;
						// 既存色に半分の強度で加算
						pixels[index] = new Color(
							Math.Min(1f, pixels[index].r + color.r * 0.5f),
							Math.Min(1f, pixels[index].g + color.g * 0.5f),
							Math.Min(1f, pixels[index].b + color.b * 0.5f),
							1f
						);
					}
				}
			}
		}

		// PCM float データを抽出（音響解析用、既定 11025Hz）
		public static async Task<float[]> ExtractPcmFloat(string inputPath, int sampleRate = 11025, CancellationToken token = default)
		{
			string ffmpegPath = GetFFmpegPath();
			// Existence is tested with File.Exists on this exact path, with no PATH search.
			if (!File.Exists(ffmpegPath))
			{
				throw new FileNotFoundException($"FFmpeg not found: {ffmpegPath}");
			}

			// f32le形式で標準出力
			string args = $"-i {QuoteArg(inputPath)} -f f32le -ac 1 -ar {sampleRate} pipe:1";

			ProcessStartInfo psi = new ProcessStartInfo
			{
				FileName = ffmpegPath,
				Arguments = args,
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};

			using Process process = new Process { StartInfo = psi };
			process.Start();

			// stderr/stdoutのデッドロック回避のため非同期待機
			Task<string> stderrTask = process.StandardError.ReadToEndAsync();

			using MemoryStream memoryStream = new MemoryStream();
			// Only the caller's token is used here, with no timeout; 81920 is the copy buffer
			// size.
			await process.StandardOutput.BaseStream.CopyToAsync(memoryStream, 81920, token);
			await stderrTask;
			// The token only stops the wait from starting if already cancelled; a running
			// WaitForExit is not interrupted.
			await Task.Run(() => process.WaitForExit(), token);

			byte[] pcmBytes = memoryStream.ToArray();

			if (pcmBytes.Length < 4)
			{
				Debug.LogWarning($"[FFmpeg] No audio data extracted from: {inputPath}");
				return Array.Empty<float>();
			}

			// Each f32le sample is 4 bytes, and BlockCopy reinterprets them directly as floats.
			// Example: 10 s at 11025 Hz is 110250 samples from 441000 bytes.
			int totalSamples = pcmBytes.Length / 4;
			float[] samples = new float[totalSamples];
			Buffer.BlockCopy(pcmBytes, 0, samples, 0, pcmBytes.Length);

			// Seconds are samples divided by the rate, for example 110250 / 11025 = 10.0 s.
			Debug.Log($"[FFmpeg] Extracted {totalSamples} samples ({(float)totalSamples / sampleRate:F1}s) from: {Path.GetFileName(inputPath)}");

			return samples;
		}

		// 動画の長さ（秒）を取得
		public static async Task<float> GetDurationSeconds(string inputPath, CancellationToken token = default)
		{
			VideoInfo info = await GetVideoInfo(inputPath, token, 30);
			// Example: 225320 ms becomes 225.32 s; a missing duration gives 0.
			return info.DurationMs / 1000f;
		}

		// メタデータクラス
		public class VideoInfo
		{
			/// <summary>
			/// A field left at 0, or a null CodecName, means ParseVideoInfo found no match for it.
			/// Fps is the exception, since the parser sets 30 when it finds none.
			/// </summary>
			public int Width = 0;
			public int Height = 0;
			public long DurationMs = 0;
			public float Fps = 0;
			public string CodecName;
		}
	}
}
