/*
 * Converts a batch of instrument-database files into in-memory IdbFile models on a
 * BackgroundWorker thread. The DoWork handler takes the file paths from the worker argument. For
 * each file it reads the XML description, extracts the packed source files into a fresh temp
 * directory, and rebuilds three parts in a fixed order: WAV sources, then instruments, then
 * percussions. Instruments and percussions look up their WAV sources by file name, so the sources
 * must be loaded first. Each file's share of the 0–100 progress bar is split 80/10/10 across those
 * three stages. The shared _idbTempDirectories list records extracted directories. e.Result ends
 * up as either the List<IdbFile> or the exception that stopped the batch, so the completion
 * handler has to check which one it got.
 */
using Ionic.Zip;
using Nyquest.Audio;
using Nyquest.Audio.Core;
using Nyquest.Audio.Encode;
using Nyquest.Audio.Idb3;
using Nyquest.Bin;
using Nyquest.Bin.Html;
using Nyquest.Core;
using Nyquest.Gui;
using Nyquest.MIDIConverter;
using Nyquest.Tools;
using Q_Midi.Service;
using Q_Midi.Utility;
using Q_Midi.SharedComponent.Utility;
using QMelody.Ui;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Speech.AudioFormat;
using System.Windows;
using IdbAmplitudeNode = Nyquest.Audio.Idb2.AmplitudeNode;

namespace Q_Midi.Model
{
    public partial class QMidiProjectService
    {
		#region NewIdbFileBackgroundWorker
		/// <summary>
		/// The argument is expected to be a string[] of paths. With a null argument nothing runs
		/// and e.Result stays null. With a non-null argument that is not a string[], the "as" cast
		/// yields null, filePaths.Length throws, and the exception becomes e.Result through the
		/// outer catch.
		/// </summary>
		private void NewIdbFileBackgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e) {
			// Applies the UI language setting to this worker thread, so any culture-dependent work
			// done here matches the user interface rather than the thread's default culture.
			SetThreadCulture(UiService.LanguageType);
			if (e.Argument != null) {
				// Holds the Idb3File that is currently open, so the outer catch can dispose it if
				// any step throws. It is reset to null every time the file is disposed on a normal
				// path, which keeps the catch from disposing the same file twice.
				Idb3File openIdb3File = null;
				try {
					string[] filePaths = e.Argument as string[];
					List<IdbFile> idbFiles = new List<IdbFile>();
					double progressValue = 0d;
					// Each path gets an equal share of 100. With 4 paths, value is 25: 20 goes to
					// source files (instrumentProgressValue), 2.5 to instruments
					// (percussionProgressValue) and 2.5 to percussions (audioSourceProgressValue),
					// matching where each variable is spent below.
					double value = 100d / filePaths.Length;
					foreach (string filePath in filePaths) {
						// A path that no longer exists is not treated as an error: the else branch
						// at the bottom just advances progress by its whole share, and the path
						// does not appear in the result.
						if (File.Exists(filePath)) {
							double instrumentProgressValue = value * 8d / 10d;
							double percussionProgressValue = value / 10d;
							double audioSourceProgressValue = value / 10d;
							IdbFile idbFile = new IdbFile();
							idbFile.FilePath = filePath;
							Idb3File idb3File = new Idb3File(filePath);
							openIdb3File = idb3File;
							Idb3XmlFile idb3XmlFile = idb3File.ReadIdbFile();
							idbFile.FormatVersion = idb3XmlFile.FormatVersion;
							// Only the ReducedMidi type is carried over; for any other type
							// idbFile.Type keeps whatever its default is.
							if (idb3XmlFile.Type == Nyquest.Audio.Idb3.IdbType.ReducedMidi) {
								idbFile.Type = Q_Midi.IdbType.ReducedMidi;
							}

							if (idb3XmlFile.IdbFileInfo != null) {
								GetIdbFileInfo(idbFile, idb3XmlFile.IdbFileInfo);
							}

							// Each file gets its own temp directory, which becomes the base for
							// every source, Ev1 and Ev2 path built below.
							string tempDirectory = AppUtility.GetTempDirectory();
							try {
								idb3File.ExtractAllSourceFiles(new FileOutputStreamProvider(tempDirectory));
							}
							catch (Exception) {
								idb3File.Dispose();
								openIdb3File = null;
								continue;
							}

							idbFile.TempDirectory = tempDirectory;
							// Each directory is recorded only once, even if the same path comes
							// back again.
							if (!_idbTempDirectories.Contains(tempDirectory)) {
								_idbTempDirectories.Add(tempDirectory);
							}

							#region AudioSource
							// With no source files, the whole 80% source share is added in one
							// step so the stage weights still add up.
							if (idb3XmlFile.SourceFiles.Count == 0) {
								progressValue += instrumentProgressValue;
								// Progress is reported only while the worker says it is busy. The
								// (int) cast truncates, so 37.5 is reported as 37.
								if (_newIdbFileBackgroundWorker.IsBusy) {
									_newIdbFileBackgroundWorker.ReportProgress((int)progressValue);
								}
							}
							else {
								List<int> removeIndexList = new List<int>();
								// The source share is split evenly per listed source: a 20-point
								// share over 4 sources gives 5 points each, added whether or not
								// that source's WAV exists.
								double subvalue = instrumentProgressValue / idb3XmlFile.SourceFiles.Count;
								// Base pitches read from the WAVs are clamped into a range that
								// depends on the current demo setting. NX1 uses the Nx1 limits;
								// NY5Plus uses the tone limits only when the project type is Lite.
								// Every other case keeps the general supported range.
								int minPitch = PitchUtility.SupportedMinPitchNumber;
								int maxPitch = PitchUtility.SupportedMaxPitchNumber;
								IcSeries icSeries = GetIcSeries(_currentProject.DemoSettings.Current);
								if (icSeries == IcSeries.NX1) {
									minPitch = PitchUtility.Nx1SupportedMinPitchNumber;
									maxPitch = PitchUtility.Nx1SupportedMaxPitchNumber;
								}
								else {
									if (icSeries == IcSeries.NY5Plus) {
										Ny5PlusDemoSetting setting = GetCurrentDemoSetting() as Ny5PlusDemoSetting;
										if (setting.Type == ProjectType.Lite) {
											minPitch = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
											maxPitch = PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
										}
									}
								}

								// Each source listed in the XML is looked for under its own name
								// in the temp directory. Listed sources that were not extracted
								// are collected and pruned from the XML list after the loop.
								foreach (SourceFile sourceFile in idb3XmlFile.SourceFiles) {
									string wavFilePath = Path.Combine(tempDirectory, sourceFile.Name);
									if (File.Exists(wavFilePath)) {
										var audioReadConfigure = new AudioReadConfigure()
										{
											FileType = FileType.Wav,
											IsReadFormat = true,
										};
										// The WAV is read with its format, so channel, rate and
										// loop information is available along with the sample
										// data.
										Nyquest.Audio.Core.WavFile audioSource = AudioManager.Read(wavFilePath, audioReadConfigure).AudioSource as Nyquest.Audio.Core.WavFile;
										// SampleDataLength is stored in bytes, assuming two bytes
										// per sample: 1000 samples give 2000. Later code divides
										// by 2 to get back the sample count.
										WavFile wavFile = new WavFile()
										{
											AverageBytesPerSecond = audioSource.Format.AverageBytesPerSecond,
											BitsPerSample = audioSource.Format.BitsPerSample,
											BlockAlign = audioSource.Format.BlockAlign,
											Channels = audioSource.Format.ChannelCount,
											FilePath = wavFilePath,
											Name = sourceFile.Name,
											SampleRate = audioSource.Format.SamplesPerSecond,
											SampleDataLength = audioSource.Format.SampleCount * 2,
											BasePitch = audioSource.MidiUnityNote
										};
										// MidiUnityNote is clamped rather than rejected. With a
										// range of 24..96, a note of 10 becomes 24 and a note of
										// 120 becomes 96.
										if (wavFile.BasePitch < minPitch) {
											wavFile.BasePitch = minPitch;
										}
										else if (wavFile.BasePitch > maxPitch) {
											wavFile.BasePitch = maxPitch;
										}

										// The samples are copied one by one into the model's own
										// Samples list, so the model holds the data itself rather
										// than a reference to the reader's sample collection.
										foreach (short sample in audioSource.SampleDatas) {
											wavFile.Samples.Add(sample);
										}

										// The loop points are ordered so that Start is never
										// greater than End: LoopStart 900 with LoopEnd 300 gives
										// Range(300, 900).
										if (audioSource.HasLoopSection) {
											int s1 = Math.Min(audioSource.LoopStart, audioSource.LoopEnd);
											int s2 = Math.Max(audioSource.LoopStart, audioSource.LoopEnd);
											wavFile.LoopRange = new Range(s1, s2);
										}
										else {
											// Without a loop section, the whole file is treated as
											// the loop: 1000 samples give Range(0, 999).
											wavFile.LoopRange = new Range(0, audioSource.Format.SampleCount - 1);
										}

										idbFile.SourceFiles.Add(wavFile);
									}
									else {
										// Entries cannot be removed from SourceFiles while the
										// foreach is enumerating it, so only the index is
										// remembered here. IndexOf returns the position of the
										// first equal entry.
										int index = idb3XmlFile.SourceFiles.IndexOf(sourceFile);
										removeIndexList.Add(index);
									}

									progressValue += subvalue;
									if (_newIdbFileBackgroundWorker.IsBusy) {
										_newIdbFileBackgroundWorker.ReportProgress((int)progressValue);
									}
								}

								if (removeIndexList.Count > 0) {
									// Removing from the highest index down keeps the lower indices
									// valid. For [1, 3], index 3 is removed first, then 1.
									// Removing 1 first would shift the item at 3 down to 2.
									removeIndexList.Reverse();
									foreach (int index in removeIndexList) {
										idb3XmlFile.SourceFiles.RemoveAt(index);
									}
								}

								removeIndexList = null;
							}

							// Ev1 entries whose files exist in the temp directory are opened with
							// OpenEnvFileEx and added in order. Missing ones are skipped silently.
							if (idb3XmlFile.Ev1Files != null) {
								foreach (EvFile evFile in idb3XmlFile.Ev1Files) {
									string path = Path.Combine(tempDirectory, evFile.Name);
									if (File.Exists(path)) {
										EnvFile item = OpenEnvFileEx(path);
										idbFile.Ev1Files.Add(item);
									}
								}
							}

							// Ev2 entries are handled the same way as Ev1, into their own list.
							if (idb3XmlFile.Ev2Files != null) {
								foreach (EvFile evFile in idb3XmlFile.Ev2Files) {
									string path = Path.Combine(tempDirectory, evFile.Name);
									if (File.Exists(path)) {
										EnvFile item = OpenEnvFileEx(path);
										idbFile.Ev2Files.Add(item);
									}
								}
							}
							#endregion

							#region Instruments
							// With no instrument patches, the instrument share is added in one
							// step and no Instrument objects are created at all. Compare the else
							// branch, which creates one Instrument per patch name.
							if (idb3XmlFile.Instruments.Count == 0) {
								progressValue += percussionProgressValue;
								if (_newIdbFileBackgroundWorker.IsBusy) {
									_newIdbFileBackgroundWorker.ReportProgress((int)progressValue);
								}
							}
							else {
								// In the else branch, one Instrument is built for every name in
								// InstrumentPatchNames, numbered by its array index. A slot with
								// no patch of that number is still added, with no pitch sections.
								// The progress share is split per slot, not per patch.
								double subvalue = percussionProgressValue / InstrumentPatchNames.Length;
								for (int i = 0; i < InstrumentPatchNames.Length; i++) {
									Instrument instrument = new Instrument();
									instrument.Name = InstrumentPatchNames[i];
									instrument.Number = i;
									// Only the first patch whose Number matches the slot is used;
									// the break after its sub-patches ends the search.
									foreach (Nyquest.Audio.Idb3.Patch patch in idb3XmlFile.Instruments) {
										if (patch.Number == instrument.Number) {
											int number = 0;
											foreach (Nyquest.Audio.Idb3.SubPatch subpatch in patch.SubPatches) {
												PitchSection pitchSection = new PitchSection();
												pitchSection.BasePitch = Convert.ToInt32(subpatch.BasePitch);
												pitchSection.MaxPitch = Convert.ToInt32(subpatch.MaxPitch);
												pitchSection.MinPitch = Convert.ToInt32(subpatch.MinPitch);

												if (subpatch.LoopRange != null) {
													pitchSection.LoopRange = new Range(subpatch.LoopRange.StartIndex, subpatch.LoopRange.EndIndex);
												}

												// An unrecognised SynthesizeMode string leaves Mode
												// at its initial value.
												if (subpatch.SynthesizeMode == "HeadOnly") {
													pitchSection.Mode = SynthesizeMode.HeadOnly;
												}
												else if (subpatch.SynthesizeMode == "Head+Tail") {
													pitchSection.Mode = SynthesizeMode.HeadAndTail;
												}
												else if (subpatch.SynthesizeMode == "TailOnly") {
													pitchSection.Mode = SynthesizeMode.TailOnly;
												}

												pitchSection.Name = subpatch.Name;
												// Pitch sections are numbered 0, 1, 2 in the order
												// their sub-patches appear within the patch.
												pitchSection.Number = number;
												number++;

												// Each chip family's encoding factor becomes its own
												// algorithm object. A null factor yields a null
												// algorithm. An unrecognised head or tail string
												// leaves that field at the new object's initial
												// value.
												if (subpatch.EncodingMode.NY5PlusEncodingFactor != null) {
													pitchSection.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
													if (subpatch.EncodingMode.NY5PlusEncodingFactor.HeadEncodingFactor == "ADPCM5") {
														pitchSection.Ny5PlusEncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
													}
													else if (subpatch.EncodingMode.NY5PlusEncodingFactor.HeadEncodingFactor == "PCM") {
														pitchSection.Ny5PlusEncodeAlgorithm.Head = EncodeAlgorithm.PCM;
													}

													if (subpatch.EncodingMode.NY5PlusEncodingFactor.TailEncodingFactor == "ADPCM5") {
														pitchSection.Ny5PlusEncodeAlgorithm.Tail = EncodeAlgorithm.ADPCM5;
													}
													else if (subpatch.EncodingMode.NY5PlusEncodingFactor.TailEncodingFactor == "PCM") {
														pitchSection.Ny5PlusEncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
													}
												}
												else {
													pitchSection.Ny5PlusEncodeAlgorithm = null;
												}

												if (subpatch.EncodingMode.NY6EncodingFactor != null) {
													pitchSection.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm();
													if (subpatch.EncodingMode.NY6EncodingFactor.HeadEncodingFactor == "ADPCM5") {
														pitchSection.Ny6EncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
													}
													else if (subpatch.EncodingMode.NY6EncodingFactor.HeadEncodingFactor == "PCM") {
														pitchSection.Ny6EncodeAlgorithm.Head = EncodeAlgorithm.PCM;
													}

													if (subpatch.EncodingMode.NY6EncodingFactor.TailEncodingFactor == "ADPCM5") {
														pitchSection.Ny6EncodeAlgorithm.Tail = EncodeAlgorithm.ADPCM5;
													}
													else if (subpatch.EncodingMode.NY6EncodingFactor.TailEncodingFactor == "PCM") {
														pitchSection.Ny6EncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
													}
												}
												else {
													pitchSection.Ny6EncodeAlgorithm = null;
												}

												if (subpatch.EncodingMode.NY7EncodingFactor != null) {
													pitchSection.Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm();
													if (subpatch.EncodingMode.NY7EncodingFactor.HeadEncodingFactor == "DPCM") {
														pitchSection.Ny7EncodeAlgorithm.Head = EncodeAlgorithm.DPCM;
													}
													else if (subpatch.EncodingMode.NY7EncodingFactor.HeadEncodingFactor == "PCM") {
														pitchSection.Ny7EncodeAlgorithm.Head = EncodeAlgorithm.PCM;
													}

													if (subpatch.EncodingMode.NY7EncodingFactor.TailEncodingFactor == "DPCM") {
														pitchSection.Ny7EncodeAlgorithm.Tail = EncodeAlgorithm.DPCM;
													}
													else if (subpatch.EncodingMode.NY7EncodingFactor.TailEncodingFactor == "PCM") {
														pitchSection.Ny7EncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
													}
												}
												else {
													pitchSection.Ny7EncodeAlgorithm = null;
												}

												if (subpatch.EncodingMode.NXPEncodingFactor != null) {
													pitchSection.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
													if (subpatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "ADPCM5") {
														pitchSection.NxpEncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
													}
													else if (subpatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "PCM") {
														pitchSection.NxpEncodeAlgorithm.Head = EncodeAlgorithm.PCM;
													}
													else if (subpatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "M_LAW") {
														pitchSection.NxpEncodeAlgorithm.Head = EncodeAlgorithm.M_LAW;
													}
													else if (subpatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "PCM8") {
														pitchSection.NxpEncodeAlgorithm.Head = EncodeAlgorithm.PCM8;
													}

													if (subpatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "ADPCM5") {
														pitchSection.NxpEncodeAlgorithm.Tail = EncodeAlgorithm.ADPCM5;
													}
													else if (subpatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "PCM") {
														pitchSection.NxpEncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
													}
													else if (subpatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "M_LAW") {
														pitchSection.NxpEncodeAlgorithm.Tail = EncodeAlgorithm.M_LAW;
													}
													else if (subpatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "PCM8") {
														pitchSection.NxpEncodeAlgorithm.Tail = EncodeAlgorithm.PCM8;
													}
												}
												else {
													pitchSection.NxpEncodeAlgorithm = null;
												}

												// The source WAV is matched by comparing the file
												// name of each loaded WavFile with
												// subpatch.SourceFile, and the first match wins.
												// With no match, SourceFile stays null and the
												// envelope, loop and ADSR setup below is skipped.
												foreach (WavFile wavFile in idbFile.SourceFiles) {
													if (Path.GetFileName(wavFile.FilePath) == subpatch.SourceFile) {
														pitchSection.SourceFile = wavFile;
														break;
													}
												}

												if (pitchSection.SourceFile != null) {
													// Converts the byte length back to a sample count.
													// Every clamp below uses sampleCount - 1 as the last
													// valid sample index.
													long sampleCount = pitchSection.SourceFile.SampleDataLength / 2;
													pitchSection.OriginalDefaultAmplitudeNodes.Clear();
													// The default envelope is a flat line at 32767, the
													// largest positive 16-bit sample value, running from
													// sample 0 to the last sample.
													INode defaultFirstNode = new LineNode(0, 32767);
													INode defaultLastNode = new LineNode(sampleCount - 1, 32767);
													pitchSection.OriginalDefaultAmplitudeNodes.Add(defaultFirstNode);
													pitchSection.OriginalDefaultAmplitudeNodes.Add(defaultLastNode);
													pitchSection.OriginalAmplitudeNodes.Clear();
													foreach (IdbAmplitudeNode node in subpatch.SourceNodes) {
														INode item = null;
														// Node times in milliseconds are converted to sample
														// indices at the source's rate. Negative indices are
														// moved to 0. Indices past the end are pulled back
														// to the last sample, unless the previous kept node
														// is already there, in which case this node is
														// dropped so two nodes cannot share that point.
														long abscissa = WavUtility.MsToSampleIndex(node.Time, pitchSection.SourceFile.SampleRate);
														if (abscissa < 0) {
															abscissa = 0;
														}
														else if (abscissa >= sampleCount) {
															if (pitchSection.OriginalAmplitudeNodes.Count > 0 && pitchSection.OriginalAmplitudeNodes[pitchSection.OriginalAmplitudeNodes.Count - 1].Abscissa == sampleCount - 1) {
																continue;
															}

															abscissa = sampleCount - 1;
														}

														// The last listed node is always moved to the last
														// sample, so the envelope covers the whole file.
														// With 1000 samples, a final node at 800 moves to
														// 999. If that final node was dropped above, nothing
														// is moved.
														if (subpatch.SourceNodes.IndexOf(node) == subpatch.SourceNodes.Count - 1 && abscissa != sampleCount - 1) {
															abscissa = sampleCount - 1;
														}

														// Only Line and Curve node types produce a node. Any
														// other type is skipped, which can leave fewer nodes
														// than the XML lists.
														int ordinate = WavUtility.PercentageToSampleValue(node.Percentage);
														if (node.Type == Nyquest.Audio.Idb2.AmplitudeNodeType.Line) {
															item = new LineNode(abscissa, ordinate);
														}
														else if (node.Type == Nyquest.Audio.Idb2.AmplitudeNodeType.Curve) {
															item = new CurveNode(abscissa, ordinate);
														}

														if (item != null) {
															pitchSection.OriginalAmplitudeNodes.Add(item);
														}
													}

													// An envelope with fewer than two surviving nodes
													// cannot describe a span, so it is replaced with the
													// flat full-scale default.
													if (pitchSection.OriginalAmplitudeNodes.Count < 2) {
														pitchSection.OriginalAmplitudeNodes.Clear();
														INode firstNode = new LineNode(0, 32767);
														INode lastNode = new LineNode(sampleCount - 1, 32767);
														pitchSection.OriginalAmplitudeNodes.Add(firstNode);
														pitchSection.OriginalAmplitudeNodes.Add(lastNode);
													}

													// The synthesized envelope is only clamped at 0.
													// Unlike the source envelope, indices past the
													// source length are kept, and the last node is not
													// forced to the end.
													pitchSection.SynthesizeAmplitudeNodes.Clear();
													foreach (IdbAmplitudeNode node in subpatch.SynthesizeNodes) {
														INode item = null;
														long abscissa = WavUtility.MsToSampleIndex(node.Time, pitchSection.SourceFile.SampleRate);
														if (abscissa < 0) {
															abscissa = 0;
														}

														int ordinate = WavUtility.PercentageToSampleValue(node.Percentage);
														if (node.Type == Nyquest.Audio.Idb2.AmplitudeNodeType.Line) {
															item = new LineNode(abscissa, ordinate);
														}
														else if (node.Type == Nyquest.Audio.Idb2.AmplitudeNodeType.Curve) {
															item = new CurveNode(abscissa, ordinate);
														}

														if (item != null) {
															pitchSection.SynthesizeAmplitudeNodes.Add(item);
														}
													}

													// In Head+Tail mode with a loop, the head runs from
													// 0 up to the loop start. With LoopRange 300..900,
													// AttackDecayRange becomes 0..300 and the second
													// synthesized node is moved to 300. A loop starting
													// at 0 sets no range here.
													if (pitchSection.Mode == SynthesizeMode.HeadAndTail && pitchSection.LoopRange != null) {
														if (pitchSection.LoopRange.Start > 0) {
															pitchSection.AttackDecayRange = new Range(0, pitchSection.LoopRange.Start);
														}

														if (pitchSection.AttackDecayRange != null && pitchSection.SynthesizeAmplitudeNodes.Count > 1) {
															INode node = pitchSection.SynthesizeAmplitudeNodes[1];
															if (node.Abscissa != pitchSection.LoopRange.Start) {
																node.Abscissa = pitchSection.LoopRange.Start;
															}
														}
													}

													// A sustain span needs both node indices inside the
													// synthesized node list and start before end. With 4
													// nodes, 1..2 is valid, while 2..2 or 1..4 is not. A
													// valid span is converted to sample positions; an
													// invalid one is cleared on the parsed sub-patch
													// itself.
													if (subpatch.ADSR.Sustain != null) {
														bool f = true;
														if (subpatch.ADSR.Sustain.StartIndex < 0 || subpatch.ADSR.Sustain.StartIndex >= pitchSection.SynthesizeAmplitudeNodes.Count) {
															f = false;
														}

														if (subpatch.ADSR.Sustain.EndIndex < 0 || subpatch.ADSR.Sustain.EndIndex >= pitchSection.SynthesizeAmplitudeNodes.Count) {
															f = false;
														}

														if (subpatch.ADSR.Sustain.StartIndex >= subpatch.ADSR.Sustain.EndIndex) {
															f = false;
														}

														if (f) {
															INode startNode = pitchSection.SynthesizeAmplitudeNodes[subpatch.ADSR.Sustain.StartIndex];
															INode endNode = pitchSection.SynthesizeAmplitudeNodes[subpatch.ADSR.Sustain.EndIndex];
															pitchSection.SustainRange = new Range((int)startNode.Abscissa, (int)endNode.Abscissa);
														}
														else {
															subpatch.ADSR.Sustain = null;
														}
													}

													// Release is checked the same way, but an invalid
													// release also clears the sustain range and the
													// sub-patch's Sustain, so sustain survives only
													// together with a valid release when a release is
													// given.
													if (subpatch.ADSR.Release != null) {
														bool f = true;
														if (subpatch.ADSR.Release.StartIndex < 0 || subpatch.ADSR.Release.StartIndex >= pitchSection.SynthesizeAmplitudeNodes.Count) {
															f = false;
														}

														if (subpatch.ADSR.Release.EndIndex < 0 || subpatch.ADSR.Release.EndIndex >= pitchSection.SynthesizeAmplitudeNodes.Count) {
															f = false;
														}

														if (subpatch.ADSR.Release.StartIndex >= subpatch.ADSR.Release.EndIndex) {
															f = false;
														}

														if (f) {
															INode startNode = pitchSection.SynthesizeAmplitudeNodes[subpatch.ADSR.Release.StartIndex];
															INode endNode = pitchSection.SynthesizeAmplitudeNodes[subpatch.ADSR.Release.EndIndex];
															pitchSection.ReleaseRange = new Range((int)startNode.Abscissa, (int)endNode.Abscissa);
														}
														else {
															pitchSection.SustainRange = null;
															subpatch.ADSR.Sustain = null;
															subpatch.ADSR.Release = null;
														}
													}
												}

												// Both envelopes are passed to CorrectAmplitudeNodes
												// even when no source file was found, in which case
												// they are whatever the new section started with.
												CorrectAmplitudeNodes(pitchSection.OriginalAmplitudeNodes);
												CorrectAmplitudeNodes(pitchSection.SynthesizeAmplitudeNodes);
												pitchSection.SynthesizeWavTime = subpatch.SynthesizedWavTime;
												pitchSection.Vibrato.IsEnabled = subpatch.Vibrato.IsEnabled;
												pitchSection.Vibrato.Delay = subpatch.Vibrato.Delay;
												pitchSection.Vibrato.Depth = subpatch.Vibrato.Depth;
												pitchSection.Vibrato.Frequency = subpatch.Vibrato.Frequency;
												// Removing each handler before adding it leaves
												// exactly one subscription, even if this object was
												// already subscribed.
												pitchSection.Vibrato.PropertyChanged -= Vibrato_PropertyChanged;
												pitchSection.Vibrato.PropertyChanged += Vibrato_PropertyChanged;
												pitchSection.PropertyChanged -= PitchSection_PropertyChanged;
												pitchSection.PropertyChanged += PitchSection_PropertyChanged;
												instrument.PitchSections.Add(pitchSection);
											}

											break;
										}
									}

									// The instrument is added whether or not a patch matched, so
									// the list always has one entry per patch name, in name order.
									idbFile.Instruments.Add(instrument);

									progressValue += subvalue;
									if (_newIdbFileBackgroundWorker.IsBusy) {
										_newIdbFileBackgroundWorker.ReportProgress((int)progressValue);
									}
								}
							}
							#endregion

							#region Percussions
							// Percussions follow the same pattern as instruments, over
							// PercussionNames. With none, the final share is added in one step and
							// no Percussion objects are created.
							if (idb3XmlFile.Percussions.Count == 0) {
								progressValue += audioSourceProgressValue;
								if (_newIdbFileBackgroundWorker.IsBusy) {
									_newIdbFileBackgroundWorker.ReportProgress((int)progressValue);
								}
							}
							else {
								// In the else branch, one Percussion is built for every name in
								// PercussionNames, numbered by index, and the progress share is
								// split per slot.
								double subvalue = audioSourceProgressValue / PercussionNames.Length;
								for (int i = 0; i < PercussionNames.Length; i++) {
									Percussion percussion = new Percussion();
									percussion.Name = PercussionNames[i];
									percussion.Number = i;
									// As with instruments, only the first patch with the matching
									// Number is converted.
									foreach (Nyquest.Audio.Idb3.Patch patch in idb3XmlFile.Percussions) {
										if (patch.Number == percussion.Number) {
											int number = 0;
											foreach (Nyquest.Audio.Idb3.SubPatch subpatch in patch.SubPatches) {
												// Each sub-patch becomes a Timbre. Timbres carry a
												// base pitch but, unlike pitch sections, no min/max
												// pitch and no vibrato.
												Timbre timbre = new Timbre();
												timbre.BasePitch = Convert.ToInt32(subpatch.BasePitch);

												if (subpatch.LoopRange != null) {
													timbre.LoopRange = new Range(subpatch.LoopRange.StartIndex, subpatch.LoopRange.EndIndex);
												}

												if (subpatch.SynthesizeMode == "HeadOnly") {
													timbre.Mode = SynthesizeMode.HeadOnly;
												}
												else if (subpatch.SynthesizeMode == "Head+Tail") {
													timbre.Mode = SynthesizeMode.HeadAndTail;
												}
												else if (subpatch.SynthesizeMode == "TailOnly") {
													timbre.Mode = SynthesizeMode.TailOnly;
												}

												timbre.Name = subpatch.Name;
												// Timbres are numbered from 0 in sub-patch order
												// within the percussion.
												timbre.Number = number;
												number++;

												// The encoding factors map to algorithm objects the
												// same way as for pitch sections, with the same
												// accepted strings per family.
												if (subpatch.EncodingMode.NY5PlusEncodingFactor != null) {
													timbre.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
													if (subpatch.EncodingMode.NY5PlusEncodingFactor.HeadEncodingFactor == "ADPCM5") {
														timbre.Ny5PlusEncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
													}
													else if (subpatch.EncodingMode.NY5PlusEncodingFactor.HeadEncodingFactor == "PCM") {
														timbre.Ny5PlusEncodeAlgorithm.Head = EncodeAlgorithm.PCM;
													}

													if (subpatch.EncodingMode.NY5PlusEncodingFactor.TailEncodingFactor == "ADPCM5") {
														timbre.Ny5PlusEncodeAlgorithm.Tail = EncodeAlgorithm.ADPCM5;
													}
													else if (subpatch.EncodingMode.NY5PlusEncodingFactor.TailEncodingFactor == "PCM") {
														timbre.Ny5PlusEncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
													}
												}
												else {
													timbre.Ny5PlusEncodeAlgorithm = null;
												}

												if (subpatch.EncodingMode.NY6EncodingFactor != null) {
													timbre.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm();
													if (subpatch.EncodingMode.NY6EncodingFactor.HeadEncodingFactor == "ADPCM5") {
														timbre.Ny6EncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
													}
													else if (subpatch.EncodingMode.NY6EncodingFactor.HeadEncodingFactor == "PCM") {
														timbre.Ny6EncodeAlgorithm.Head = EncodeAlgorithm.PCM;
													}

													if (subpatch.EncodingMode.NY6EncodingFactor.TailEncodingFactor == "ADPCM5") {
														timbre.Ny6EncodeAlgorithm.Tail = EncodeAlgorithm.ADPCM5;
													}
													else if (subpatch.EncodingMode.NY6EncodingFactor.TailEncodingFactor == "PCM") {
														timbre.Ny6EncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
													}
												}
												else {
													timbre.Ny6EncodeAlgorithm = null;
												}

												if (subpatch.EncodingMode.NY7EncodingFactor != null) {
													timbre.Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm();
													if (subpatch.EncodingMode.NY7EncodingFactor.HeadEncodingFactor == "DPCM") {
														timbre.Ny7EncodeAlgorithm.Head = EncodeAlgorithm.DPCM;
													}
													else if (subpatch.EncodingMode.NY7EncodingFactor.HeadEncodingFactor == "PCM") {
														timbre.Ny7EncodeAlgorithm.Head = EncodeAlgorithm.PCM;
													}

													if (subpatch.EncodingMode.NY7EncodingFactor.TailEncodingFactor == "DPCM") {
														timbre.Ny7EncodeAlgorithm.Tail = EncodeAlgorithm.DPCM;
													}
													else if (subpatch.EncodingMode.NY7EncodingFactor.TailEncodingFactor == "PCM") {
														timbre.Ny7EncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
													}
												}
												else {
													timbre.Ny7EncodeAlgorithm = null;
												}

												if (subpatch.EncodingMode.NXPEncodingFactor != null) {
													timbre.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
													if (subpatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "ADPCM5") {
														timbre.NxpEncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
													}
													else if (subpatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "PCM") {
														timbre.NxpEncodeAlgorithm.Head = EncodeAlgorithm.PCM;
													}
													else if (subpatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "M_LAW") {
														timbre.NxpEncodeAlgorithm.Head = EncodeAlgorithm.M_LAW;
													}
													else if (subpatch.EncodingMode.NXPEncodingFactor.HeadEncodingFactor == "PCM8") {
														timbre.NxpEncodeAlgorithm.Head = EncodeAlgorithm.PCM8;
													}

													if (subpatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "ADPCM5") {
														timbre.NxpEncodeAlgorithm.Tail = EncodeAlgorithm.ADPCM5;
													}
													else if (subpatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "PCM") {
														timbre.NxpEncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
													}
													else if (subpatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "M_LAW") {
														timbre.NxpEncodeAlgorithm.Tail = EncodeAlgorithm.M_LAW;
													}
													else if (subpatch.EncodingMode.NXPEncodingFactor.TailEncodingFactor == "PCM8") {
														timbre.NxpEncodeAlgorithm.Tail = EncodeAlgorithm.PCM8;
													}
												}

												// The WAV is matched by file name, first match wins.
												// Without one, the envelope and ADSR setup is
												// skipped.
												foreach (WavFile wavFile in idbFile.SourceFiles) {
													if (Path.GetFileName(wavFile.FilePath) == subpatch.SourceFile) {
														timbre.SourceFile = wavFile;
														break;
													}
												}

												if (timbre.SourceFile != null) {
													// sampleCount is the byte length halved, as for
													// pitch sections; the last valid index is
													// sampleCount - 1.
													long sampleCount = timbre.SourceFile.SampleDataLength / 2;
													timbre.OriginalDefaultAmplitudeNodes.Clear();
													INode defaultFirstNode = new LineNode(0, 32767);
													INode defaultLastNode = new LineNode(sampleCount - 1, 32767);
													timbre.OriginalDefaultAmplitudeNodes.Add(defaultFirstNode);
													timbre.OriginalDefaultAmplitudeNodes.Add(defaultLastNode);
													timbre.OriginalAmplitudeNodes.Clear();
													// Source node times are clamped, de-duplicated at
													// the end and stretched to the last sample exactly
													// as for pitch sections.
													foreach (IdbAmplitudeNode node in subpatch.SourceNodes) {
														INode item = null;
														long abscissa = WavUtility.MsToSampleIndex(node.Time, timbre.SourceFile.SampleRate);
														if (abscissa < 0) {
															abscissa = 0;
														}
														else if (abscissa >= sampleCount) {
															if (timbre.OriginalAmplitudeNodes.Count > 0 && timbre.OriginalAmplitudeNodes[timbre.OriginalAmplitudeNodes.Count - 1].Abscissa == sampleCount - 1) {
																continue;
															}

															abscissa = sampleCount - 1;
														}

														if (subpatch.SourceNodes.IndexOf(node) == subpatch.SourceNodes.Count - 1 && abscissa != sampleCount - 1) {
															abscissa = sampleCount - 1;
														}

														int ordinate = WavUtility.PercentageToSampleValue(node.Percentage);
														if (node.Type == Nyquest.Audio.Idb2.AmplitudeNodeType.Line) {
															item = new LineNode(abscissa, ordinate);
														}
														else if (node.Type == Nyquest.Audio.Idb2.AmplitudeNodeType.Curve) {
															item = new CurveNode(abscissa, ordinate);
														}

														if (item != null) {
															timbre.OriginalAmplitudeNodes.Add(item);
														}
													}

													// Fewer than two usable nodes falls back to the flat
													// full-scale line.
													if (timbre.OriginalAmplitudeNodes.Count < 2) {
														timbre.OriginalAmplitudeNodes.Clear();
														INode firstNode = new LineNode(0, 32767);
														INode lastNode = new LineNode(sampleCount - 1, 32767);
														timbre.OriginalAmplitudeNodes.Add(firstNode);
														timbre.OriginalAmplitudeNodes.Add(lastNode);
													}

													// Synthesized nodes are only clamped at 0, with no
													// upper bound.
													timbre.SynthesizeAmplitudeNodes.Clear();
													foreach (IdbAmplitudeNode node in subpatch.SynthesizeNodes) {
														INode item = null;
														long abscissa = WavUtility.MsToSampleIndex(node.Time, timbre.SourceFile.SampleRate);
														if (abscissa < 0) {
															abscissa = 0;
														}

														int ordinate = WavUtility.PercentageToSampleValue(node.Percentage);
														if (node.Type == Nyquest.Audio.Idb2.AmplitudeNodeType.Line) {
															item = new LineNode(abscissa, ordinate);
														}
														else if (node.Type == Nyquest.Audio.Idb2.AmplitudeNodeType.Curve) {
															item = new CurveNode(abscissa, ordinate);
														}

														if (item != null) {
															timbre.SynthesizeAmplitudeNodes.Add(item);
														}
													}

													// Head+Tail with a loop starting after 0 sets the
													// head range and snaps the second synthesized node
													// to the loop start.
													if (timbre.Mode == SynthesizeMode.HeadAndTail && timbre.LoopRange != null) {
														if (timbre.LoopRange.Start > 0) {
															timbre.AttackDecayRange = new Range(0, timbre.LoopRange.Start);
														}

														if (timbre.AttackDecayRange != null && timbre.SynthesizeAmplitudeNodes.Count > 1) {
															INode node = timbre.SynthesizeAmplitudeNodes[1];
															if (node.Abscissa != timbre.LoopRange.Start) {
																node.Abscissa = timbre.LoopRange.Start;
															}
														}
													}

													// Sustain indices must be in range with start before
													// end; otherwise the sub-patch's Sustain is cleared.
													if (subpatch.ADSR.Sustain != null) {
														bool f = true;
														if (subpatch.ADSR.Sustain.StartIndex < 0 || subpatch.ADSR.Sustain.StartIndex >= timbre.SynthesizeAmplitudeNodes.Count) {
															f = false;
														}

														if (subpatch.ADSR.Sustain.EndIndex < 0 || subpatch.ADSR.Sustain.EndIndex >= timbre.SynthesizeAmplitudeNodes.Count) {
															f = false;
														}

														if (subpatch.ADSR.Sustain.StartIndex >= subpatch.ADSR.Sustain.EndIndex) {
															f = false;
														}

														if (f) {
															INode startNode = timbre.SynthesizeAmplitudeNodes[subpatch.ADSR.Sustain.StartIndex];
															INode endNode = timbre.SynthesizeAmplitudeNodes[subpatch.ADSR.Sustain.EndIndex];
															timbre.SustainRange = new Range((int)startNode.Abscissa, (int)endNode.Abscissa);
														}
														else {
															subpatch.ADSR.Sustain = null;
														}
													}

													// An invalid release clears the sustain range as
													// well, as for pitch sections.
													if (subpatch.ADSR.Release != null) {
														bool f = true;
														if (subpatch.ADSR.Release.StartIndex < 0 || subpatch.ADSR.Release.StartIndex >= timbre.SynthesizeAmplitudeNodes.Count) {
															f = false;
														}

														if (subpatch.ADSR.Release.EndIndex < 0 || subpatch.ADSR.Release.EndIndex >= timbre.SynthesizeAmplitudeNodes.Count) {
															f = false;
														}

														if (subpatch.ADSR.Release.StartIndex >= subpatch.ADSR.Release.EndIndex) {
															f = false;
														}

														if (f) {
															INode startNode = timbre.SynthesizeAmplitudeNodes[subpatch.ADSR.Release.StartIndex];
															INode endNode = timbre.SynthesizeAmplitudeNodes[subpatch.ADSR.Release.EndIndex];
															timbre.ReleaseRange = new Range((int)startNode.Abscissa, (int)endNode.Abscissa);
														}
														else {
															timbre.SustainRange = null;
															subpatch.ADSR.Sustain = null;
															subpatch.ADSR.Release = null;
														}
													}
												}

												// Both envelopes are passed to CorrectAmplitudeNodes
												// after all the adjustments above.
												CorrectAmplitudeNodes(timbre.OriginalAmplitudeNodes);
												CorrectAmplitudeNodes(timbre.SynthesizeAmplitudeNodes);
												timbre.SynthesizeWavTime = subpatch.SynthesizedWavTime;
												// The handler is re-attached so it is subscribed
												// exactly once.
												timbre.PropertyChanged -= Timbre_PropertyChanged;
												timbre.PropertyChanged += Timbre_PropertyChanged;
												percussion.Timbres.Add(timbre);
											}

											break;
										}
									}

									// The first timbre becomes the applied one. A percussion with
									// no timbres keeps ApplyTimbre at its initial value.
									if (percussion.Timbres.Count > 0) {
										percussion.ApplyTimbre = percussion.Timbres[0];
									}

									idbFile.Percussions.Add(percussion);

									progressValue += subvalue;
									if (_newIdbFileBackgroundWorker.IsBusy) {
										_newIdbFileBackgroundWorker.ReportProgress((int)progressValue);
									}
								}
							}
							#endregion

							// The file is disposed as soon as its models are built, and the
							// tracker is cleared so the outer catch will not dispose it again.
							idb3File.Dispose();
							openIdb3File = null;

							idbFiles.Add(idbFile);
							// Forces a full garbage collection after each file, before the next
							// one is read.
							GC.Collect();
						}
						else {
							// A missing path still consumes its full progress share, so later
							// files report from the expected point.
							progressValue += value;
							if (_newIdbFileBackgroundWorker.IsBusy) {
								_newIdbFileBackgroundWorker.ReportProgress((int)progressValue);
							}
						}
					}

					// Progress is always finished at 100, even if truncation or skipped files left
					// it lower.
					if (_newIdbFileBackgroundWorker.IsBusy) {
						_newIdbFileBackgroundWorker.ReportProgress(100);
					}
					// The result holds only files that existed and extracted successfully, in path
					// order.
					e.Result = idbFiles;
				}
				catch (Exception ex) {
					if (openIdb3File != null) {
						openIdb3File.Dispose();
					}
					e.Result = ex;
				}
			}
		}
		#endregion
    }
}
