/*
 * Synthesizes NY6 and NY7 playback samples for one source recording. The samples are split into a
 * head, the part before the loop, and a tail, the loop itself. Each part is written as a temporary
 * WAV, encoded with VoiceEncodeManager and decoded back, so the returned samples are what the
 * codec reproduces rather than the source values. The decoded head and tail are then assembled to
 * the requested length. When needed, the loop length is first stretched to a multiple of 5 for NY6
 * or 4 for NY7. Two helpers sit alongside: GetRangeNodes copies a slice of an amplitude curve, and
 * CorrectTimbreNoReleaseSectionForHeadOnly appends a release ramp to a HeadOnly timbre.
 */
using NAudio.Wave;

using Nyquest.Audio.Encode;
using Nyquest.Audio.Decode;
using Nyquest.Core;
using Nyquest.MIDIConverter;

using Nyquest.QFile;
using Nyquest.SpiEncoder.Domain;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

using System.IO;
using System.Windows;

using GalaSoft.MvvmLight.Messaging;
using Q_Midi.SharedComponent;
using System.Runtime.Remoting;


namespace Q_Midi.Model
{
	#region 音色映射源码
	/// <summary>
	/// 音色映射源码
	/// </summary>
	public partial class QMidiProjectService
	{
		/// <summary>
		/// Builds the NY6 sample list for one source according to mode, and uses outputDirectory as
		/// scratch space for temporary WAV and .v6x files, creating it if absent. The result stays
		/// an empty list whenever an encode or decode step fails; in HeadAndTail mode it also stays
		/// empty if either part fails. targetSampleCount sets the output length in HeadAndTail and
		/// TailOnly only.
		/// </summary>
		private List<int> GetNy6SynWavSamples(List<int> samples, int sampleRate, string filePath, Range loopRange,
					SynthesizeMode mode, IEncodeAlgorithm encodeAlgorithm, long targetSampleCount, string outputDirectory)
		{
			List<int> tmpSamples = new List<int>();

			if (!Directory.Exists(outputDirectory))
			{
				Directory.CreateDirectory(outputDirectory);
			}

			List<int> newSamples = new List<int>();

			// Working copy of the loop bounds, replaced through the out parameter when the loop
			// length is adjusted. A null loopRange stays null, so HeadAndTail and TailOnly both
			// require a loop range, because they read its Start and End.
			Range loopRangeRealtime = loopRange == null ? null : new Range(loopRange.Start, loopRange.End);

			// Starts as the caller's rate and is replaced by GetLoopMultipleSamples when the loop
			// is resized, so the temporary WAVs are written at the rate that matches the adjusted
			// samples.
			double sampleRateRealtime = sampleRate;

			int ny6Multiple = 5;

			#region 如果是NY6格式, 样点长度要求为5的倍数
			
			// Adjustment happens only for a PCM tail with a loop, outside HeadOnly, when the
			// inclusive loop length is not a multiple of 5. For example, loop 100..203 has 104
			// samples, and 104 % 5 = 4, so it is adjusted. Loop 100..204 has 105 samples, which
			// passes unchanged.
			bool isn6SampleRangeNeedModify = (encodeAlgorithm.Tail == EncodeAlgorithm.PCM) && (loopRange != null) &&
				(mode != SynthesizeMode.HeadOnly) && ((loopRange.End - loopRange.Start + 1) % ny6Multiple != 0);
			
			if (isn6SampleRangeNeedModify)
			{
				// GetLoopMultipleSamples works on a short[], so each int sample is narrowed to 16
				// bits here.
				short[] samArr = new short[samples.Count];

				for (int i = 0; i < samples.Count; i++)
				{
					samArr[i] = (short)samples[i];

				}

				// The new loop bounds and rate come back through the out parameters. Whatever
				// samArr holds after the call becomes the working sample list, and its length
				// stays samples.Count.
				GetLoopMultipleSamples(samArr, loopRange, ny6Multiple, sampleRate, out loopRangeRealtime, out sampleRateRealtime);

				foreach (short short1 in samArr)
				{
					newSamples.Add(short1);
				}
			}
			else
			{
				// Without adjustment the working list is a straight copy of the input, so the
				// caller's list is never modified.
				foreach (int i in samples)
				{
					newSamples.Add(i);
				}
			}

			#endregion

			switch (mode)
			{
				case SynthesizeMode.HeadAndTail:
					List<int> headSampleLst = null;
					List<int> tailSampleLst = null;
					#region 头段的合成
					// The head is every sample before the loop start. For a loop of 100..199, the
					// head is indices 0..99, which is 100 samples.
					int[] headArr = new int[loopRangeRealtime.Start];

					newSamples.CopyTo(0, headArr, 0, (int)loopRangeRealtime.Start);

					// Temporary name is the source file's base name plus _H.wav, placed in
					// outputDirectory. The tail uses _T.wav so the two parts do not share a file.
					string outputFilePath_H = Path.GetFileNameWithoutExtension(filePath) + "_H.wav";

					string outputAbsoulutePath_H = Path.Combine(outputDirectory, outputFilePath_H);
					short[] headArrForMiid = new short[headArr.Length];
					for (int i = 0; i < headArr.Length; i++)
					{
						headArrForMiid[i] = (short)headArr[i];
					}

					// The head is written at the possibly adjusted rate so that its pitch matches
					// the tail.
					CreateWavFile((int)sampleRateRealtime, headArrForMiid, outputAbsoulutePath_H);

					FileOutputStreamProvider headStreamProvider = new FileOutputStreamProvider(outputDirectory);

					// The head codec defaults to G723_3200. A PCM head switches to G711_64000 in
					// this mode, while the single-part modes below use G711_128000.
					VoiceEncodingFactor voiceFactor = VoiceEncodingFactor.G723_3200;

					if (encodeAlgorithm.Head == EncodeAlgorithm.PCM)
					{
						voiceFactor = VoiceEncodingFactor.G711_64000;
					}

					// The encoded file is expected next to the WAV, because the stream provider
					// targets the same outputDirectory; the decode step therefore only swaps the
					// extension to .v6x.
					if (VoiceEncodeManager.Encode(new NY6EncodingConfigure(outputAbsoulutePath_H,
						voiceFactor, false, false, NoiseFilterEqOptimizerType.Smart,
						false, null, null, headStreamProvider)).Code == EncodingResultCode.Success)
					{
						string encodedPath = Path.ChangeExtension(outputAbsoulutePath_H, ".v6x");

						IDecodingResult result = VoiceDecodeManager.Decode(new DecodingConfigure(encodedPath));

						if (result.Success)
						{
							headSampleLst = new List<int>();

							foreach (short sample in result.SampleDatas)
							{
								headSampleLst.Add(sample);
							}
						}

						// The .v6x file is removed whether or not decoding succeeded. The WAV
						// below is removed even when encoding failed.
						TryToDeleteFile(encodedPath);
					}

					TryToDeleteFile(outputAbsoulutePath_H);
					#endregion

					#region 尾端的合成

					// The tail length is inclusive of both loop ends; loop 100..199 gives 199 -
					// 100 + 1 = 100 samples copied from index 100.
					long on_L = loopRangeRealtime.End - loopRangeRealtime.Start + 1;

					int[] onArr_L = new int[on_L];

					newSamples.CopyTo((int)loopRangeRealtime.Start, onArr_L, 0, (int)on_L);

					string outputFilePath_L = Path.GetFileNameWithoutExtension(filePath) + "_T.wav";

					string outputAbsoulutePath_L = Path.Combine(outputDirectory, outputFilePath_L);

					short[] onArrForMiid_L = new short[onArr_L.Length];
					for (int i = 0; i < onArr_L.Length; i++)
					{
						onArrForMiid_L[i] = (short)onArr_L[i];

					}
					CreateWavFile((int)sampleRateRealtime, onArrForMiid_L, outputAbsoulutePath_L);

					FileOutputStreamProvider tailStreamProvider = new FileOutputStreamProvider(outputDirectory);

					// Same codec rule as the head, keyed on the Tail algorithm.
					VoiceEncodingFactor tailVoiceFactor = VoiceEncodingFactor.G723_3200;

					if (encodeAlgorithm.Tail == EncodeAlgorithm.PCM)
					{
						tailVoiceFactor = VoiceEncodingFactor.G711_64000;
					}

					if (VoiceEncodeManager.Encode(new NY6EncodingConfigure(outputAbsoulutePath_L,
					 tailVoiceFactor, false, false, NoiseFilterEqOptimizerType.Smart,
					 false, null, null, tailStreamProvider)).Code == EncodingResultCode.Success)
					{
						string encodedPath = Path.ChangeExtension(outputAbsoulutePath_L, ".v6x");

						IDecodingResult result = VoiceDecodeManager.Decode(new DecodingConfigure(encodedPath));

						if (result.Success)
						{
							tailSampleLst = new List<int>();

							foreach (short sample in result.SampleDatas)
							{



								tailSampleLst.Add(sample);
							}

						}

						TryToDeleteFile(encodedPath);
					}

					TryToDeleteFile(outputAbsoulutePath_L);

					// Output is produced only when both parts decoded; otherwise tmpSamples stays
					// empty.
					if ((headSampleLst != null) && (tailSampleLst != null))
					{
						// When the target fits inside the decoded head, the head alone is cut to
						// targetSampleCount and the tail is not used.
						if (targetSampleCount <= headSampleLst.Count)
						{
							int[] targetArr = new int[targetSampleCount];

							headSampleLst.CopyTo(0, targetArr, 0, (int)targetSampleCount);

							tmpSamples.AddRange(targetArr);

						}
						else
						{

							tmpSamples.AddRange(headSampleLst);


							// The remaining length is filled with whole tail copies plus a partial
							// one. With head 1000, tail 400 and target 2300: 1300 remain, 3 whole
							// copies give 1200, and the first 100 tail samples finish it, for 2300
							// in total.
							long tailTargetCount = targetSampleCount - tmpSamples.Count;

							long tailReadCount = tailTargetCount / tailSampleLst.Count;

							long tailremainderCount = targetSampleCount - tmpSamples.Count - tailReadCount * tailSampleLst.Count;

							for (int i = 0; i < tailReadCount; i++)
							{
								tmpSamples.AddRange(tailSampleLst);

							}

							for (int i = 0; i < (tailremainderCount); i++)
							{
								tmpSamples.Add(tailSampleLst[i]);
							}
						}


					}

					#endregion

					break;
				case SynthesizeMode.HeadOnly:
					#region  新增模式头段有声


					List<int> headSampleLst1 = null;

					string outputFilePath_H1 = Path.GetFileNameWithoutExtension(filePath) + "_H.wav";

					string outputAbsoulutePath_H1 = Path.Combine(outputDirectory, outputFilePath_H1);

					// HeadOnly encodes the untouched source file, so the working samples, loop
					// bounds and adjusted rate play no part here.
					File.Copy(filePath, outputAbsoulutePath_H1, true);

					FileOutputStreamProvider headStreamProvider2 = new FileOutputStreamProvider(outputDirectory);

					VoiceEncodingFactor voiceFactor1 = VoiceEncodingFactor.G723_3200;

					// A PCM head uses G711_128000 in this mode; any other head algorithm uses
					// G723_3200.
					if (encodeAlgorithm.Head == EncodeAlgorithm.PCM)
					{
						voiceFactor1 = VoiceEncodingFactor.G711_128000;
					}

					if (VoiceEncodeManager.Encode(new NY6EncodingConfigure(outputAbsoulutePath_H1,
						voiceFactor1, false, false, NoiseFilterEqOptimizerType.Smart,
						false, null, null, headStreamProvider2)).Code == EncodingResultCode.Success)
					{
						string encodedPath = Path.ChangeExtension(outputAbsoulutePath_H1, ".v6x");

						IDecodingResult result = VoiceDecodeManager.Decode(new DecodingConfigure(encodedPath));

						if (result.Success)
						{
							headSampleLst1 = new List<int>();

							foreach (short sample in result.SampleDatas)
							{



								headSampleLst1.Add(sample);
							}

						}

						TryToDeleteFile(encodedPath);
					}

					TryToDeleteFile(outputAbsoulutePath_H1);

					if (headSampleLst1 != null)
					{

						// The whole decoded head is returned as is; targetSampleCount is not
						// applied in HeadOnly.
						tmpSamples = headSampleLst1;


					}




					#endregion

					break;

				case SynthesizeMode.TailOnly:
					#region  新增模式尾段有声

					List<int> tailSampleLst1 = null;

					// TailOnly encodes only the loop section, copied the same way as in
					// HeadAndTail, and discards the head.
					long on_L1 = loopRangeRealtime.End - loopRangeRealtime.Start + 1;

					int[] onArr_L1 = new int[on_L1];

					newSamples.CopyTo((int)loopRangeRealtime.Start, onArr_L1, 0, (int)on_L1);

					string outputFilePath_L1 = Path.GetFileNameWithoutExtension(filePath) + "_T.wav";

					string outputAbsoulutePath_L1 = Path.Combine(outputDirectory, outputFilePath_L1);

					short[] onArrForMiid_L1 = new short[onArr_L1.Length];
					for (int i = 0; i < onArr_L1.Length; i++)
					{
						onArrForMiid_L1[i] = (short)onArr_L1[i];

					}
					CreateWavFile((int)sampleRateRealtime, onArrForMiid_L1, outputAbsoulutePath_L1);

					FileOutputStreamProvider tailStreamProvider1 = new FileOutputStreamProvider(outputDirectory);

					VoiceEncodingFactor tailVoiceFactor1 = VoiceEncodingFactor.G723_3200;

					if (encodeAlgorithm.Tail == EncodeAlgorithm.PCM)
					{
						tailVoiceFactor1 = VoiceEncodingFactor.G711_128000;
					}

					if (VoiceEncodeManager.Encode(new NY6EncodingConfigure(outputAbsoulutePath_L1,
					 tailVoiceFactor1, false, false, NoiseFilterEqOptimizerType.Smart,
					 false, null, null, tailStreamProvider1)).Code == EncodingResultCode.Success)
					{
						string encodedPath = Path.ChangeExtension(outputAbsoulutePath_L1, ".v6x");

						IDecodingResult result = VoiceDecodeManager.Decode(new DecodingConfigure(encodedPath));

						if (result.Success)
						{
							tailSampleLst1 = new List<int>();

							foreach (short sample in result.SampleDatas)
							{




								tailSampleLst1.Add(sample);

							}

						}

						TryToDeleteFile(encodedPath);
					}

					TryToDeleteFile(outputAbsoulutePath_L1);

					if (tailSampleLst1 != null)
					{

						// The decoded loop is repeated to reach targetSampleCount. With a target
						// of 1000 and a tail of 300, that gives 3 whole copies plus the first 100
						// samples.
						long tailTargetCount = targetSampleCount / tailSampleLst1.Count;

						long tailremainderCount = targetSampleCount - tailTargetCount * tailSampleLst1.Count;

						for (int i = 0; i < tailTargetCount; i++)
						{
							tmpSamples.AddRange(tailSampleLst1);

						}

						for (int i = 0; i < (tailremainderCount); i++)
						{
							tmpSamples.Add(tailSampleLst1[i]);
						}


					}




					#endregion

					break;
			}

			return tmpSamples;

		}

		/// <summary>
		/// NY7 counterpart of GetNy6SynWavSamples, using the same flow, temporary names and
		/// assembly. It differs in the loop multiple (4), in the codec choice, in the .v7x
		/// extension, and in trimming decoded parts back to their input length in the split modes.
		/// </summary>
		private List<int> GetNy7SynWavSamples(List<int> samples, int sampleRate, string filePath, Range loopRange,
					SynthesizeMode mode, IEncodeAlgorithm encodeAlgorithm, long targetSampleCount, string outputDirectory)
		{
			List<int> tmpSamples = new List<int>();

			if (!Directory.Exists(outputDirectory))
			{
				Directory.CreateDirectory(outputDirectory);
			}

			List<int> newSamples = new List<int>();

			Range loopRangeRealtime = loopRange == null ? null : new Range(loopRange.Start, loopRange.End);

			double sampleRateRealtime = sampleRate;

			int ny7Multiple = 4;

			#region 如果是NY6/化的NY7格式, 样点长度要求为4的倍数

			// Unlike NY6, the loop is adjusted for every encode algorithm, as long as a loop
			// exists, the mode is not HeadOnly, and the length is not a multiple of 4. For
			// example, loop 0..9 has 10 samples, and 10 % 4 = 2, so it is adjusted.
			bool isn7SampleRangeNeedModify = (loopRange != null) && (mode != SynthesizeMode.HeadOnly) &&
				((loopRange.End - loopRange.Start + 1) % ny7Multiple != 0);

			if (isn7SampleRangeNeedModify)
			{
				short[] samArr = new short[samples.Count];

				for (int i = 0; i < samples.Count; i++)
				{
					samArr[i] = (short)samples[i];

				}

				GetLoopMultipleSamples(samArr, loopRange, ny7Multiple, sampleRate, out loopRangeRealtime, out sampleRateRealtime);

				foreach (short short1 in samArr)
				{
					newSamples.Add(short1);
				}
			}
			else
			{
				foreach (int i in samples)
				{
					newSamples.Add(i);
				}
			}

			#endregion

			switch (mode)
			{
				case SynthesizeMode.HeadAndTail:
					List<int> headSampleLst = null;
					List<int> tailSampleLst = null;
					#region 头段的合成
					int[] headArr = new int[loopRangeRealtime.Start];

					newSamples.CopyTo(0, headArr, 0, (int)loopRangeRealtime.Start);

					string outputFilePath_H = Path.GetFileNameWithoutExtension(filePath) + "_H.wav";

					string outputAbsoulutePath_H = Path.Combine(outputDirectory, outputFilePath_H);
					short[] headArrForMiid = new short[headArr.Length];
					for (int i = 0; i < headArr.Length; i++)
					{
						headArrForMiid[i] = (short)headArr[i];

					}
					CreateWavFile((int)sampleRateRealtime, headArrForMiid, outputAbsoulutePath_H);

					FileOutputStreamProvider headStreamProvider = new FileOutputStreamProvider(outputDirectory);

					VoiceEncodingFactor voiceFactor = VoiceEncodingFactor.G723_3200;

					// A DPCM head uses G722_48000; any other head algorithm, PCM included, uses
					// G723_3200 in this mode.
					if (encodeAlgorithm.Head == EncodeAlgorithm.DPCM)
					{
						voiceFactor = VoiceEncodingFactor.G722_48000;
					}

					// Encodes with the ADSR-making NY7 configuration. Its output is read back from
					// the same path with a .v7x extension.
					if (VoiceEncodeManager.Encode(new NY7MakeADSREncodingConfigure(outputAbsoulutePath_H,
						voiceFactor, 1, true, false, false, NoiseFilterEqOptimizerType.Smart, headStreamProvider, true)).Code == EncodingResultCode.Success)
					{
						string encodedPath = Path.ChangeExtension(outputAbsoulutePath_H, ".v7x");

						IDecodingResult result = VoiceDecodeManager.Decode(new DecodingConfigure(encodedPath));

						if (result.Success)
						{
							headSampleLst = new List<int>();

							foreach (short sample in result.SampleDatas)
							{



								headSampleLst.Add(sample);
							}

							// Decoded samples beyond the number written are dropped from the end,
							// so the head never grows past its source length.
							if (headSampleLst.Count > headArrForMiid.Length)
							{
								while (headSampleLst.Count > headArrForMiid.Length)
								{
									headSampleLst.RemoveAt(headSampleLst.Count - 1);
								}

							}


						}

						TryToDeleteFile(encodedPath);
					}

					TryToDeleteFile(outputAbsoulutePath_H);
					#endregion

					#region 尾端的合成

					long on_L = loopRangeRealtime.End - loopRangeRealtime.Start + 1;

					int[] onArr_L = new int[on_L];

					newSamples.CopyTo((int)loopRangeRealtime.Start, onArr_L, 0, (int)on_L);

					string outputFilePath_L = Path.GetFileNameWithoutExtension(filePath) + "_T.wav";

					string outputAbsoulutePath_L = Path.Combine(outputDirectory, outputFilePath_L);

					short[] onArrForMiid_L = new short[onArr_L.Length];
					for (int i = 0; i < onArr_L.Length; i++)
					{
						onArrForMiid_L[i] = (short)onArr_L[i];

					}
					CreateWavFile((int)sampleRateRealtime, onArrForMiid_L, outputAbsoulutePath_L);

					FileOutputStreamProvider tailStreamProvider = new FileOutputStreamProvider(outputDirectory);

					VoiceEncodingFactor tailVoiceFactor = VoiceEncodingFactor.G723_3200;

					// Same rule for the tail: DPCM selects G722_48000, and anything else selects
					// G723_3200.
					if (encodeAlgorithm.Tail == EncodeAlgorithm.DPCM)
					{
						tailVoiceFactor = VoiceEncodingFactor.G722_48000;
					}

					if (VoiceEncodeManager.Encode(new NY7MakeADSREncodingConfigure(outputAbsoulutePath_L,
					 tailVoiceFactor, 1, true, false, false, NoiseFilterEqOptimizerType.Smart, tailStreamProvider, true)).Code == EncodingResultCode.Success)
					{
						string encodedPath = Path.ChangeExtension(outputAbsoulutePath_L, ".v7x");

						IDecodingResult result = VoiceDecodeManager.Decode(new DecodingConfigure(encodedPath));

						if (result.Success)
						{
							tailSampleLst = new List<int>();

							foreach (short sample in result.SampleDatas)
							{



								tailSampleLst.Add(sample);

							}

							// The tail is cut back to its input length as well, which keeps each
							// repetition in the assembly below exactly one loop long.
							if (tailSampleLst.Count > onArrForMiid_L.Length)
							{
								while (tailSampleLst.Count > onArrForMiid_L.Length)
								{
									tailSampleLst.RemoveAt(tailSampleLst.Count - 1);
								}

							}
						}

						TryToDeleteFile(encodedPath);
					}

					TryToDeleteFile(outputAbsoulutePath_L);

					if ((headSampleLst != null) && (tailSampleLst != null))
					{

						// Assembly is identical to the NY6 path: either the head is truncated to
						// the target, or the head is followed by repeated tail copies plus a
						// partial one.
						if (targetSampleCount <= headSampleLst.Count)
						{
							int[] targetArr = new int[targetSampleCount];

							headSampleLst.CopyTo(0, targetArr, 0, (int)targetSampleCount);

							tmpSamples.AddRange(targetArr);

						}
						else
						{

							tmpSamples.AddRange(headSampleLst);


							long tailTargetCount = targetSampleCount - tmpSamples.Count;

							long tailReadCount = tailTargetCount / tailSampleLst.Count;

							long tailremainderCount = targetSampleCount - tmpSamples.Count - tailReadCount * tailSampleLst.Count;

							for (int i = 0; i < tailReadCount; i++)
							{
								tmpSamples.AddRange(tailSampleLst);

							}

							for (int i = 0; i < (tailremainderCount); i++)
							{
								tmpSamples.Add(tailSampleLst[i]);
							}
						}


					}

					#endregion

					break;
				case SynthesizeMode.HeadOnly:
					#region  新增模式头段有声


					List<int> headSampleLst1 = null;

					string outputFilePath_H1 = Path.GetFileNameWithoutExtension(filePath) + "_H.wav";

					string outputAbsoulutePath_H1 = Path.Combine(outputDirectory, outputFilePath_H1);

					// HeadOnly again encodes the whole source file, but here through
					// NY7EncodingConfigure, and PCM selects G711_128000. Decoded output is not
					// trimmed in this mode.
					File.Copy(filePath, outputAbsoulutePath_H1, true);

					FileOutputStreamProvider headStreamProvider2 = new FileOutputStreamProvider(outputDirectory);

					VoiceEncodingFactor voiceFactor1 = VoiceEncodingFactor.G723_3200;

					if (encodeAlgorithm.Head == EncodeAlgorithm.PCM)
					{
						voiceFactor1 = VoiceEncodingFactor.G711_128000;
					}

					if (VoiceEncodeManager.Encode(new NY7EncodingConfigure(outputAbsoulutePath_H1,
						voiceFactor1, 1, true, false, false, NoiseFilterEqOptimizerType.Smart, headStreamProvider2)).Code == EncodingResultCode.Success)
					{
						string encodedPath = Path.ChangeExtension(outputAbsoulutePath_H1, ".v7x");

						IDecodingResult result = VoiceDecodeManager.Decode(new DecodingConfigure(encodedPath));

						if (result.Success)
						{
							headSampleLst1 = new List<int>();

							foreach (short sample in result.SampleDatas)
							{



								headSampleLst1.Add(sample);
							}

						}

						TryToDeleteFile(encodedPath);
					}

					TryToDeleteFile(outputAbsoulutePath_H1);

					if (headSampleLst1 != null)
					{

						tmpSamples = headSampleLst1;


					}




					#endregion

					break;

				case SynthesizeMode.TailOnly:
					#region  新增模式尾段有声

					List<int> tailSampleLst1 = null;

					long on_L1 = loopRangeRealtime.End - loopRangeRealtime.Start + 1;

					int[] onArr_L1 = new int[on_L1];

					newSamples.CopyTo((int)loopRangeRealtime.Start, onArr_L1, 0, (int)on_L1);

					string outputFilePath_L1 = Path.GetFileNameWithoutExtension(filePath) + "_T.wav";

					string outputAbsoulutePath_L1 = Path.Combine(outputDirectory, outputFilePath_L1);

					short[] onArrForMiid_L1 = new short[onArr_L1.Length];
					for (int i = 0; i < onArr_L1.Length; i++)
					{
						onArrForMiid_L1[i] = (short)onArr_L1[i];

					}
					CreateWavFile((int)sampleRateRealtime, onArrForMiid_L1, outputAbsoulutePath_L1);

					FileOutputStreamProvider tailStreamProvider1 = new FileOutputStreamProvider(outputDirectory);


					VoiceEncodingFactor tailVoiceFactor1 = VoiceEncodingFactor.G723_3200;

					// In TailOnly the tail codec is keyed on PCM (to G711_128000), not on DPCM as
					// in HeadAndTail. Decoded output is not trimmed here.
					if (encodeAlgorithm.Tail == EncodeAlgorithm.PCM)
					{
						tailVoiceFactor1 = VoiceEncodingFactor.G711_128000;
					}

					if (VoiceEncodeManager.Encode(new NY7MakeADSREncodingConfigure(outputAbsoulutePath_L1,
					 tailVoiceFactor1, 1, true, false, false, NoiseFilterEqOptimizerType.Smart, tailStreamProvider1, true)).Code == EncodingResultCode.Success)
					{
						string encodedPath = Path.ChangeExtension(outputAbsoulutePath_L1, ".v7x");

						IDecodingResult result = VoiceDecodeManager.Decode(new DecodingConfigure(encodedPath));

						if (result.Success)
						{
							tailSampleLst1 = new List<int>();

							foreach (short sample in result.SampleDatas)
							{




								tailSampleLst1.Add(sample);

							}

						}

						TryToDeleteFile(encodedPath);
					}

					TryToDeleteFile(outputAbsoulutePath_L1);

					if (tailSampleLst1 != null)
					{

						// The loop is repeated to targetSampleCount, as in the NY6 TailOnly case.
						long tailTargetCount = targetSampleCount / tailSampleLst1.Count;

						long tailremainderCount = targetSampleCount - tailTargetCount * tailSampleLst1.Count;

						for (int i = 0; i < tailTargetCount; i++)
						{
							tmpSamples.AddRange(tailSampleLst1);

						}

						for (int i = 0; i < (tailremainderCount); i++)
						{
							tmpSamples.Add(tailSampleLst1[i]);
						}


					}




					#endregion

					break;
			}

			return tmpSamples;

		}

		/// <summary>
		/// 获取曲线区间上的节点，并返回一份拷贝值
		/// 注意，返回的节点Abscissa要重新计算
		/// </summary>
		private List<INode> GetRangeNodes(List<INode> nodes, Range range)
		{
			// The scan finds the node whose Abscissa equals range.Start exactly, then stops at the
			// first node that equals range.End. Both bounds must match node positions exactly;
			// nearby values do not count.
			int startIndex = -1;
			int endIndex = -1;
			for (int i = 0; i < nodes.Count; i++)
			{
				INode node = nodes[i];

				if (node.Abscissa == range.Start)
				{
					startIndex = i;
				}
				else if (node.Abscissa == range.End)
				{
					endIndex = i;
					break;
				}
			}

			INode[] newNodes = new INode[endIndex - startIndex + 1];

			for (int i = startIndex; i <= endIndex; i++)
			{
				// Every copy is created as a LineNode with the same position and value, whatever
				// the source node's type, so changing the result leaves the input list untouched.
				newNodes[i - startIndex] = new LineNode(nodes[i].Abscissa, nodes[i].Ordinate);
			}

			// Positions are rebased so the slice starts at 0. A range of 300..700 with a middle
			// node at 450 yields nodes at 0, 150 and 400.
			double startAbscissa = newNodes[0].Abscissa;

			foreach (INode INode in newNodes)
			{
				INode.Abscissa -= startAbscissa;
			}

			return newNodes.ToList();
		}

		/// <summary>
		/// 校正非循环段信号
		/// </summary>
		/// <param name="subPatch">
		/// 单波形合成模式：ReleaseRange为null，此时要特殊处理
		/// </param>
		private void CorrectTimbreNoReleaseSectionForHeadOnly(Timbre subPatch)
		{
			// A do/while(false) block is used so that each guard can leave with break. Only a
			// non-null HeadOnly timbre with no ReleaseRange and at least one synthesis node gets a
			// release appended.
			do
			{
				if (subPatch == null)
					break;
				if (subPatch.Mode != SynthesizeMode.HeadOnly)//单段无音效模式
					break;
				if (subPatch.ReleaseRange != null)
					break;
				if (subPatch.SynthesizeAmplitudeNodes.Count == 0)
					break;

				// The variable named sampleRate holds the number of samples in 100 ms, so k is the
				// slope of a full-scale fall to zero in 100 ms. At 16000 Hz, a last node at 5000
				// with value 16384 gives 16384 * 1600 / 32767 ≈ 800, so the release ends at about
				// 5800.
				int Am = 32767;
				double sampleRate = 0.1 * subPatch.SourceFile.SampleRate;
				INode lastNode = subPatch.SynthesizeAmplitudeNodes[subPatch.SynthesizeAmplitudeNodes.Count - 1];
				double k = -1 * (Am / sampleRate);
				double releaseAbscissa = lastNode.Abscissa + (-1 * lastNode.Ordinate / k);
				//不得小于4ms
				int releaseMax = (int)(0.004 * subPatch.SourceFile.SampleRate);

				// The release spans at least 4 ms of samples, which is 64 at 16000 Hz. A last node
				// already near 0 would otherwise give a release of almost zero length.
				if (releaseAbscissa - lastNode.Abscissa < releaseMax)
				{
					releaseAbscissa = lastNode.Abscissa + releaseMax;
				}

				LineNode releaseNode = new LineNode(releaseAbscissa, 0);

				// A zero-valued node is appended at the release end. ReleaseRange then runs from
				// the old last node to this new node, with both positions truncated to whole
				// samples.
				subPatch.SynthesizeAmplitudeNodes.Add(releaseNode);
				INode lastNodeTemp = subPatch.SynthesizeAmplitudeNodes[subPatch.SynthesizeAmplitudeNodes.Count - 2];
				INode ReleaseStartNode = subPatch.SynthesizeAmplitudeNodes[subPatch.SynthesizeAmplitudeNodes.Count - 1];

				subPatch.ReleaseRange = new Range((long)lastNodeTemp.Abscissa, (long)ReleaseStartNode.Abscissa);

			} while (false);
		}
	}
	#endregion
}
