/*
 * Splits an int sample buffer at a loop range into a head (samples before the loop start) and a
 * tail (the loop itself). Each needed part is written as a temporary 16-bit WAV, encoded with the
 * Nyquest voice encoder (μ-law or NX1, chosen per part), and the resulting .vnx is decoded back
 * into samples, so callers get audio that has passed through the codec. GetNxpSynDecodeWavSamples
 * hands back the decoded head and tail separately. GetNxpSynWavSamples assembles a buffer of a
 * requested length: the decoded head once, then the decoded tail repeated. All temporary files
 * live in outputDirectory and are deleted once each part has been encoded.
 */
using GalaSoft.MvvmLight;
using Nyquest.MIDIConverter;
using Q_Midi.Model;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace Q_Midi.Model
{
	/// <summary>
	/// Q-Midi project service.
	/// </summary>
	public partial class QMidiProjectService
	{
		/// <summary>
		/// Fills decodeHeadSamples and/or decodeTailSamples, depending on mode. An out list stays
		/// null when its part is not produced by the mode, or when the encode or decode fails.
		/// loopRange is treated as inclusive on both ends, so samples must hold at least
		/// loopRange.End + 1 items. Otherwise List.CopyTo throws ArgumentException.
		/// </summary>
		private void GetNxpSynDecodeWavSamples(List<int> samples, int sampleRate, string filePath, Range loopRange,
			SynthesizeMode mode, IEncodeAlgorithm encodeAlgorithm, string outputDirectory,
			out List<int> decodeHeadSamples, out List<int> decodeTailSamples)
		{
			// The temporary WAVs are written here, and the file output stream provider points the
			// encoder here too. The directory must therefore exist before either step.
			if (!Directory.Exists(outputDirectory))
			{
				Directory.CreateDirectory(outputDirectory);
			}

			// Both out parameters must be assigned on every path. Null is the "not produced"
			// signal that callers test for.
			decodeHeadSamples = null;
			decodeTailSamples = null;

			switch (mode)
			{
				// Head and tail are encoded independently, each with its own algorithm from
				// encodeAlgorithm.Head and encodeAlgorithm.Tail. A failure in one does not stop
				// the other.
				case SynthesizeMode.HeadAndTail:
					{
						// The head is indices 0 to Start-1. For example, Start = 1000 gives 1000
						// samples, and Start = 0 gives an empty head.
						int[] headChuckSamples = new int[loopRange.Start];
						samples.CopyTo(0, headChuckSamples, 0, (int)loopRange.Start);

						// The temporary name comes from the source file name, e.g. "song.wav"
						// becomes "song_H.wav". The encoder's output is later located by changing
						// this path's extension.
						string tempHeadWavFileName = Path.GetFileNameWithoutExtension(filePath) + "_H.wav";
						string pathToTempHeadWav = Path.Combine(outputDirectory, tempHeadWavFileName);

						//つくる
						short[] headChuckSamplesShort = new short[headChuckSamples.Length];
						for (int i = 0; i < headChuckSamples.Length; i++)
						{
							// The cast keeps only the low 16 bits, so input is expected to already
							// lie in the short range. A value such as 40000 would wrap to -25536.
							headChuckSamplesShort[i] = (short)headChuckSamples[i];
						}
						CreateWavFile(sampleRate, headChuckSamplesShort, pathToTempHeadWav);

						{
							// Directs the encoder's output into outputDirectory, next to the
							// temporary WAV. The .vnx path below is built on that assumption.
							FileOutputStreamProvider fileOutputStreamProvider = new FileOutputStreamProvider(outputDirectory);

							Nyquest.Audio.Encode.IEncodingConfigure configure = null;
							// M_LAW selects the μ-law configuration. Any other value falls through
							// to the NX1 configuration with 16-bit samples and the Eq100
							// noise-filter setting.
							if (encodeAlgorithm.Head == EncodeAlgorithm.M_LAW)
							{
								configure = new Nyquest.Audio.Encode.NX1ULawEncodingConfigure(
								pathToTempHeadWav, false, false,
								Nyquest.Core.NoiseFilterEqOptimizerType.Eq100, false, fileOutputStreamProvider);
							}
							else
							{
								configure = new Nyquest.Audio.Encode.NX1EncodingConfigure(
								pathToTempHeadWav, Nyquest.Audio.Encode.SampleBitType.Bit16, Nyquest.Core.VoiceEncodingFactor.EncodingSamplePowerCount_6,
								false, false, Nyquest.Core.NoiseFilterEqOptimizerType.Eq100, false, null, null, fileOutputStreamProvider);
							}

							// Encode may return null, so the result is checked for null before its
							// Code is read.
							var encodingResult = Nyquest.Audio.Encode.VoiceEncodeManager.Encode(configure);

							if (encodingResult != null && encodingResult.Code == Nyquest.Audio.Encode.EncodingResultCode.Success)
							{
								//デコード
								string encodeFilePath = Path.ChangeExtension(pathToTempHeadWav, ".vnx");
								// Takes the encoded file as the temporary WAV path with its
								// extension swapped to .vnx, and decodes it back to samples.
								var decodingResult = Nyquest.Audio.Decode.VoiceDecodeManager.Decode(new Nyquest.Audio.Decode.DecodingConfigure(encodeFilePath));

								// Decoded samples are copied into a fresh list only on success. A
								// failed decode leaves decodeHeadSamples null.
								if (decodingResult.Success)
								{
									decodeHeadSamples = new List<int>();
									foreach (var v in decodingResult.SampleDatas)
									{
										decodeHeadSamples.Add(v);
									}
								}

								// The .vnx is deleted only when encoding succeeded, because only
								// then is its path computed. The WAV is deleted below in either
								// case.
								TryToDeleteFile(encodeFilePath);
							}

							TryToDeleteFile(pathToTempHeadWav);
						}

						// End is inclusive, so the length is End − Start + 1. For example, Start =
						// 1000 and End = 1999 give 1000 tail samples.
						long tailSize = loopRange.End - loopRange.Start + 1;
						int[] tailChuckSamples = new int[tailSize];
						// The start index and length are narrowed from long to int for
						// List.CopyTo.
						samples.CopyTo((int)loopRange.Start, tailChuckSamples, 0, (int)tailSize);

						string tempTailWavFileName = Path.GetFileNameWithoutExtension(filePath) + "_T.wav";
						string pathToTempTailWav = Path.Combine(outputDirectory, tempTailWavFileName);

						short[] tailChuckSamplesShort = new short[tailChuckSamples.Length];
						for (int i = 0; i < tailChuckSamples.Length; i++)
						{
							tailChuckSamplesShort[i] = (short)tailChuckSamples[i];
						}
						CreateWavFile(sampleRate, tailChuckSamplesShort, pathToTempTailWav);

						{
							FileOutputStreamProvider fileOutputStreamProvider = new FileOutputStreamProvider(outputDirectory);
							Nyquest.Audio.Encode.IEncodingConfigure configure = null;
							// The tail has its own algorithm choice, independent of the head's.
							if (encodeAlgorithm.Tail == EncodeAlgorithm.M_LAW)
							{
								configure = new Nyquest.Audio.Encode.NX1ULawEncodingConfigure(
								pathToTempTailWav, false, false,
								Nyquest.Core.NoiseFilterEqOptimizerType.Eq100, false, fileOutputStreamProvider);
							}
							else
							{
								configure = new Nyquest.Audio.Encode.NX1EncodingConfigure(
								pathToTempTailWav, Nyquest.Audio.Encode.SampleBitType.Bit16, Nyquest.Core.VoiceEncodingFactor.EncodingSamplePowerCount_6,
								false, false, Nyquest.Core.NoiseFilterEqOptimizerType.Eq100, false, null, null, fileOutputStreamProvider);
							}
							var encodingResult = Nyquest.Audio.Encode.VoiceEncodeManager.Encode(configure);

							if (encodingResult != null && encodingResult.Code == Nyquest.Audio.Encode.EncodingResultCode.Success)
							{
								//デコード
								string encodeFilePath = Path.ChangeExtension(pathToTempTailWav, ".vnx");
								var decodingResult = Nyquest.Audio.Decode.VoiceDecodeManager.Decode(new Nyquest.Audio.Decode.DecodingConfigure(encodeFilePath));

								if (decodingResult.Success)
								{
									decodeTailSamples = new List<int>();
									foreach (var v in decodingResult.SampleDatas)
									{
										decodeTailSamples.Add(v);
									}
								}

								TryToDeleteFile(encodeFilePath);
							}

							TryToDeleteFile(pathToTempTailWav);
						}
					}
					break;

				// Here the whole source file at filePath is encoded as the head. samples,
				// sampleRate and loopRange are not used in this case.
				case SynthesizeMode.HeadOnly:
					{
						string tempHeadWavFileName = Path.GetFileNameWithoutExtension(filePath) + "_H.wav";
						string pathToTempHeadWav = Path.Combine(outputDirectory, tempHeadWavFileName);

						// Copying the file, with overwrite enabled, keeps the encoder and the
						// deletion below away from the original file. The copy retains the source
						// file's own format rather than a generated 16-bit WAV.
						File.Copy(filePath, pathToTempHeadWav, true);

						{
							FileOutputStreamProvider fileOutputStreamProvider = new FileOutputStreamProvider(outputDirectory);
							Nyquest.Audio.Encode.IEncodingConfigure configure = null;
							if (encodeAlgorithm.Head == EncodeAlgorithm.M_LAW)
							{
								configure = new Nyquest.Audio.Encode.NX1ULawEncodingConfigure(
								pathToTempHeadWav, false, false,
								Nyquest.Core.NoiseFilterEqOptimizerType.Eq100, false, fileOutputStreamProvider);
							}
							else
							{
								configure = new Nyquest.Audio.Encode.NX1EncodingConfigure(
								pathToTempHeadWav, Nyquest.Audio.Encode.SampleBitType.Bit16, Nyquest.Core.VoiceEncodingFactor.EncodingSamplePowerCount_6,
								false, false, Nyquest.Core.NoiseFilterEqOptimizerType.Eq100, false, null, null, fileOutputStreamProvider);
							}
							var encodingResult = Nyquest.Audio.Encode.VoiceEncodeManager.Encode(configure);

							if (encodingResult != null && encodingResult.Code == Nyquest.Audio.Encode.EncodingResultCode.Success)
							{
								//デコード
								string encodeFilePath = Path.ChangeExtension(pathToTempHeadWav, ".vnx");
								var decodingResult = Nyquest.Audio.Decode.VoiceDecodeManager.Decode(new Nyquest.Audio.Decode.DecodingConfigure(encodeFilePath));

								if (decodingResult.Success)
								{
									decodeHeadSamples = new List<int>();
									foreach (var v in decodingResult.SampleDatas)
									{
										decodeHeadSamples.Add(v);
									}
								}

								TryToDeleteFile(encodeFilePath);
							}

							TryToDeleteFile(pathToTempHeadWav);
						}
					}
					break;

				// Only the loop section is produced, sliced from samples exactly as in
				// HeadAndTail. decodeHeadSamples stays null.
				case SynthesizeMode.TailOnly:
					{
						long tailSize = loopRange.End - loopRange.Start + 1;
						int[] tailChuckSamples = new int[tailSize];
						samples.CopyTo((int)loopRange.Start, tailChuckSamples, 0, (int)tailSize);

						string tempTailWavFileName = Path.GetFileNameWithoutExtension(filePath) + "_T.wav";
						string pathToTempTailWav = Path.Combine(outputDirectory, tempTailWavFileName);

						short[] tailChuckSamplesShort = new short[tailChuckSamples.Length];
						for (int i = 0; i < tailChuckSamples.Length; i++)
						{
							tailChuckSamplesShort[i] = (short)tailChuckSamples[i];
						}
						CreateWavFile(sampleRate, tailChuckSamplesShort, pathToTempTailWav);

						{
							FileOutputStreamProvider fileOutputStreamProvider = new FileOutputStreamProvider(outputDirectory);
							Nyquest.Audio.Encode.IEncodingConfigure configure = null;
							if (encodeAlgorithm.Tail == EncodeAlgorithm.M_LAW)
							{
								configure = new Nyquest.Audio.Encode.NX1ULawEncodingConfigure(
								pathToTempTailWav, false, false,
								Nyquest.Core.NoiseFilterEqOptimizerType.Eq100, false, fileOutputStreamProvider);
							}
							else
							{
								configure = new Nyquest.Audio.Encode.NX1EncodingConfigure(
								pathToTempTailWav, Nyquest.Audio.Encode.SampleBitType.Bit16, Nyquest.Core.VoiceEncodingFactor.EncodingSamplePowerCount_6,
								false, false, Nyquest.Core.NoiseFilterEqOptimizerType.Eq100, false, null, null, fileOutputStreamProvider);
							}
							var encodingResult = Nyquest.Audio.Encode.VoiceEncodeManager.Encode(configure);

							if (encodingResult != null && encodingResult.Code == Nyquest.Audio.Encode.EncodingResultCode.Success)
							{
								//デコード
								string encodeFilePath = Path.ChangeExtension(pathToTempTailWav, ".vnx");
								var decodingResult = Nyquest.Audio.Decode.VoiceDecodeManager.Decode(new Nyquest.Audio.Decode.DecodingConfigure(encodeFilePath));

								if (decodingResult.Success)
								{
									decodeTailSamples = new List<int>();
									foreach (var v in decodingResult.SampleDatas)
									{
										decodeTailSamples.Add(v);
									}
								}

								TryToDeleteFile(encodeFilePath);
							}

							TryToDeleteFile(pathToTempTailWav);
						}
					}
					break;
			}
		}

		/// <summary>
		/// Returns a buffer of decoded samples shaped by mode. The encode and decode steps match
		/// GetNxpSynDecodeWavSamples. When the needed parts cannot be decoded, an empty list is
		/// returned rather than null. outputSampleRate is not read in this method.
		/// </summary>
		private List<int> GetNxpSynWavSamples(List<int> samples, int sampleRate, string filePath, Range loopRange,
			SynthesizeMode mode, IEncodeAlgorithm encodeAlgorithm, long targetSampleCount,
			int outputSampleRate, string outputDirectory)
		{
			// Starts empty, so a failed encode or decode, or a mode outside the three cases,
			// yields an empty result.
			List<int> resultSamples = new List<int>();

			if (!Directory.Exists(outputDirectory))
			{
				Directory.CreateDirectory(outputDirectory);
			}

			switch (mode)
			{
				// Each case declares its own decode lists inside a block, so the variable names
				// can repeat across cases.
				case SynthesizeMode.HeadAndTail:
					{
						List<int> decodeHeadSamples = null;
						List<int> decodeTailSamples = null;

						// The head slice covers indices 0 to Start-1. It is converted to 16-bit
						// samples and encoded the same way as in GetNxpSynDecodeWavSamples.
						int[] headChuckSamples = new int[loopRange.Start];
						samples.CopyTo(0, headChuckSamples, 0, (int)loopRange.Start);

						string tempHeadWavFileName = Path.GetFileNameWithoutExtension(filePath) + "_H.wav";
						string pathToTempHeadWav = Path.Combine(outputDirectory, tempHeadWavFileName);

						//つくる
						short[] headChuckSamplesShort = new short[headChuckSamples.Length];
						for (int i = 0; i < headChuckSamples.Length; i++)
						{
							headChuckSamplesShort[i] = (short)headChuckSamples[i];
						}
						CreateWavFile(sampleRate, headChuckSamplesShort, pathToTempHeadWav);

						{
							FileOutputStreamProvider fileOutputStreamProvider = new FileOutputStreamProvider(outputDirectory);
							Nyquest.Audio.Encode.IEncodingConfigure configure = null;
							// The algorithm for the head is picked from encodeAlgorithm.Head.
							// M_LAW uses μ-law, and anything else uses NX1 16-bit.
							if (encodeAlgorithm.Head == EncodeAlgorithm.M_LAW)
							{
								configure = new Nyquest.Audio.Encode.NX1ULawEncodingConfigure(
								pathToTempHeadWav, false, false,
								Nyquest.Core.NoiseFilterEqOptimizerType.Eq100, false, fileOutputStreamProvider);
							}
							else
							{
								configure = new Nyquest.Audio.Encode.NX1EncodingConfigure(
								pathToTempHeadWav, Nyquest.Audio.Encode.SampleBitType.Bit16, Nyquest.Core.VoiceEncodingFactor.EncodingSamplePowerCount_6,
								false, false, Nyquest.Core.NoiseFilterEqOptimizerType.Eq100, false, null, null, fileOutputStreamProvider);
							}
							var encodingResult = Nyquest.Audio.Encode.VoiceEncodeManager.Encode(configure);

							if (encodingResult != null && encodingResult.Code == Nyquest.Audio.Encode.EncodingResultCode.Success)
							{
								//デコード
								string encodeFilePath = Path.ChangeExtension(pathToTempHeadWav, ".vnx");
								var decodingResult = Nyquest.Audio.Decode.VoiceDecodeManager.Decode(new Nyquest.Audio.Decode.DecodingConfigure(encodeFilePath));

								// decodeHeadSamples remains null on a failed decode, which makes
								// the assembly step below skip output entirely.
								if (decodingResult.Success)
								{
									decodeHeadSamples = new List<int>();
									foreach (var v in decodingResult.SampleDatas)
									{
										decodeHeadSamples.Add(v);
									}
								}

								TryToDeleteFile(encodeFilePath);
							}

							TryToDeleteFile(pathToTempHeadWav);
						}

						// The tail length is inclusive of End, e.g. Start 500 and End 799 give 300
						// samples.
						long tailSize = loopRange.End - loopRange.Start + 1;
						int[] tailChuckSamples = new int[tailSize];
						samples.CopyTo((int)loopRange.Start, tailChuckSamples, 0, (int)tailSize);

						string tempTailWavFileName = Path.GetFileNameWithoutExtension(filePath) + "_T.wav";
						string pathToTempTailWav = Path.Combine(outputDirectory, tempTailWavFileName);

						short[] tailChuckSamplesShort = new short[tailChuckSamples.Length];
						for (int i = 0; i < tailChuckSamples.Length; i++)
						{
							tailChuckSamplesShort[i] = (short)tailChuckSamples[i];
						}
						CreateWavFile(sampleRate, tailChuckSamplesShort, pathToTempTailWav);

						{
							FileOutputStreamProvider fileOutputStreamProvider = new FileOutputStreamProvider(outputDirectory);
							Nyquest.Audio.Encode.IEncodingConfigure configure = null;
							if (encodeAlgorithm.Tail == EncodeAlgorithm.M_LAW)
							{
								configure = new Nyquest.Audio.Encode.NX1ULawEncodingConfigure(
								pathToTempTailWav, false, false,
								Nyquest.Core.NoiseFilterEqOptimizerType.Eq100, false, fileOutputStreamProvider);
							}
							else
							{
								configure = new Nyquest.Audio.Encode.NX1EncodingConfigure(
								pathToTempTailWav, Nyquest.Audio.Encode.SampleBitType.Bit16, Nyquest.Core.VoiceEncodingFactor.EncodingSamplePowerCount_6,
								false, false, Nyquest.Core.NoiseFilterEqOptimizerType.Eq100, false, null, null, fileOutputStreamProvider);
							}
							var encodingResult = Nyquest.Audio.Encode.VoiceEncodeManager.Encode(configure);

							if (encodingResult != null && encodingResult.Code == Nyquest.Audio.Encode.EncodingResultCode.Success)
							{
								//デコード
								string encodeFilePath = Path.ChangeExtension(pathToTempTailWav, ".vnx");
								var decodingResult = Nyquest.Audio.Decode.VoiceDecodeManager.Decode(new Nyquest.Audio.Decode.DecodingConfigure(encodeFilePath));

								if (decodingResult.Success)
								{
									decodeTailSamples = new List<int>();
									foreach (var v in decodingResult.SampleDatas)
									{
										decodeTailSamples.Add(v);
									}
								}

								TryToDeleteFile(encodeFilePath);
							}

							TryToDeleteFile(pathToTempTailWav);
						}

						// Output is assembled only when both parts decoded. If either is null, the
						// result stays empty instead of holding a partial buffer.
						if (decodeHeadSamples != null && decodeTailSamples != null)
						{
							// A target no longer than the decoded head is met by truncation. For
							// example, a head of 1200 with a target of 1000 returns the first 1000
							// head samples and never uses the tail.
							if (targetSampleCount <= decodeHeadSamples.Count)
							{
								int[] finalSample = new int[targetSampleCount];
								decodeHeadSamples.CopyTo(0, finalSample, 0, (int)targetSampleCount);

								resultSamples.AddRange(finalSample);
							}
							else
							{
								resultSamples.AddRange(decodeHeadSamples);

								//ループ
								long loopCount = (targetSampleCount - resultSamples.Count) / decodeTailSamples.Count;
								long remainder = (targetSampleCount - resultSamples.Count) - loopCount * decodeTailSamples.Count;
								for (int i = 0; i < loopCount; i++)
								{
									resultSamples.AddRange(decodeTailSamples);
								}
								for (int i = 0; i < remainder; i++)
								{
									// The remainder is always smaller than the tail length, so
									// indexing from the start of the tail stays in range.
									resultSamples.Add(decodeTailSamples[i]);
								}
							}
						}
					}
					break;

				case SynthesizeMode.HeadOnly:
					{
						List<int> decodeHeadSamples = null;

						string tempHeadWavFileName = Path.GetFileNameWithoutExtension(filePath) + "_H.wav";
						string pathToTempHeadWav = Path.Combine(outputDirectory, tempHeadWavFileName);

						// As in the other method, the original file is encoded whole via a copy,
						// so loopRange and samples play no part in HeadOnly.
						File.Copy(filePath, pathToTempHeadWav, true);

						{
							FileOutputStreamProvider fileOutputStreamProvider = new FileOutputStreamProvider(outputDirectory);
							Nyquest.Audio.Encode.IEncodingConfigure configure = null;
							// Only encodeAlgorithm.Head matters in this case. M_LAW selects μ-law,
							// and other values select NX1.
							if (encodeAlgorithm.Head == EncodeAlgorithm.M_LAW)
							{
								configure = new Nyquest.Audio.Encode.NX1ULawEncodingConfigure(
							pathToTempHeadWav, false, false,
							Nyquest.Core.NoiseFilterEqOptimizerType.Eq100, false, fileOutputStreamProvider);
							}
							else
							{
								configure = new Nyquest.Audio.Encode.NX1EncodingConfigure(
							pathToTempHeadWav, Nyquest.Audio.Encode.SampleBitType.Bit16, Nyquest.Core.VoiceEncodingFactor.EncodingSamplePowerCount_6,
							false, false, Nyquest.Core.NoiseFilterEqOptimizerType.Eq100, false, null, null, fileOutputStreamProvider);
							}
							var encodingResult = Nyquest.Audio.Encode.VoiceEncodeManager.Encode(configure);

							if (encodingResult != null && encodingResult.Code == Nyquest.Audio.Encode.EncodingResultCode.Success)
							{
								//デコード
								string encodeFilePath = Path.ChangeExtension(pathToTempHeadWav, ".vnx");
								var decodingResult = Nyquest.Audio.Decode.VoiceDecodeManager.Decode(new Nyquest.Audio.Decode.DecodingConfigure(encodeFilePath));

								if (decodingResult.Success)
								{
									decodeHeadSamples = new List<int>();
									foreach (var v in decodingResult.SampleDatas)
									{
										decodeHeadSamples.Add(v);
									}
								}

								TryToDeleteFile(encodeFilePath);
							}

							TryToDeleteFile(pathToTempHeadWav);
						}

						// HeadOnly ignores targetSampleCount. The decoded list is returned at
						// whatever length the decoder produced.
						if (decodeHeadSamples != null)
						{
							// The decoded list itself becomes the result, replacing the empty list
							// created above.
							resultSamples = decodeHeadSamples;
						}
					}
					break;

				case SynthesizeMode.TailOnly:
					{
						List<int> decodeTailSamples = null;

						// TailOnly uses only the loop section. There is no head, so the whole
						// target length is built from tail repeats.
						long tailSize = loopRange.End - loopRange.Start + 1;
						int[] tailChuckSamples = new int[tailSize];
						samples.CopyTo((int)loopRange.Start, tailChuckSamples, 0, (int)tailSize);

						string tempTailWavFileName = Path.GetFileNameWithoutExtension(filePath) + "_T.wav";
						string pathToTempTailWav = Path.Combine(outputDirectory, tempTailWavFileName);

						short[] tailChuckSamplesShort = new short[tailChuckSamples.Length];
						for (int i = 0; i < tailChuckSamples.Length; i++)
						{
							tailChuckSamplesShort[i] = (short)tailChuckSamples[i];
						}
						CreateWavFile(sampleRate, tailChuckSamplesShort, pathToTempTailWav);

						{
							FileOutputStreamProvider fileOutputStreamProvider = new FileOutputStreamProvider(outputDirectory);
							Nyquest.Audio.Encode.IEncodingConfigure configure = null;
							// Only encodeAlgorithm.Tail is consulted here, so the head setting has
							// no effect in this mode.
							if (encodeAlgorithm.Tail == EncodeAlgorithm.M_LAW)
							{
								configure = new Nyquest.Audio.Encode.NX1ULawEncodingConfigure(
							pathToTempTailWav, false, false,
							Nyquest.Core.NoiseFilterEqOptimizerType.Eq100, false, fileOutputStreamProvider);
							}
							else
							{
								configure = new Nyquest.Audio.Encode.NX1EncodingConfigure(
							pathToTempTailWav, Nyquest.Audio.Encode.SampleBitType.Bit16, Nyquest.Core.VoiceEncodingFactor.EncodingSamplePowerCount_6,
							false, false, Nyquest.Core.NoiseFilterEqOptimizerType.Eq100, false, null, null, fileOutputStreamProvider);
							}
							var encodingResult = Nyquest.Audio.Encode.VoiceEncodeManager.Encode(configure);

							if (encodingResult != null && encodingResult.Code == Nyquest.Audio.Encode.EncodingResultCode.Success)
							{
								//デコード
								string encodeFilePath = Path.ChangeExtension(pathToTempTailWav, ".vnx");
								var decodingResult = Nyquest.Audio.Decode.VoiceDecodeManager.Decode(new Nyquest.Audio.Decode.DecodingConfigure(encodeFilePath));

								if (decodingResult.Success)
								{
									decodeTailSamples = new List<int>();
									foreach (var v in decodingResult.SampleDatas)
									{
										decodeTailSamples.Add(v);
									}
								}

								TryToDeleteFile(encodeFilePath);
							}

							TryToDeleteFile(pathToTempTailWav);
						}

						//リピート
						if (decodeTailSamples != null)
						{
							// For example, target 1000 and tail 300 give loopCount 3 and remainder
							// 100, so 3 full copies plus the first 100 tail samples make exactly
							// 1000. A target of 0 yields an empty list.
							long loopCount = targetSampleCount / decodeTailSamples.Count;
							long remainder = targetSampleCount - loopCount * decodeTailSamples.Count;
							for (int i = 0; i < loopCount; i++)
							{
								resultSamples.AddRange(decodeTailSamples);
							}
							for (int i = 0; i < remainder; i++)
							{
								resultSamples.Add(decodeTailSamples[i]);
							}
						}
					}
					break;
			}

			// For HeadAndTail and TailOnly, a non-empty result has exactly targetSampleCount
			// samples. HeadOnly returns the decoded length.
			return resultSamples;
		}
	}
}
