/*
 * Builds an MprFile object graph from a QMidiProject and hands it to MprFileWriter, which writes
 * it to the given path. SaveNewMprFileAs walks the project's demo settings, MIDI files, MIDI pack
 * files and idb files, and turns each into its save-side counterpart. ConvetMidFileToMidiFile does
 * the per-file copy for both loose MIDI files and files inside packs. The current demo config and
 * current idb config are picked by name matching after their lists are filled, so the lists must
 * be built first. Two helpers turn a Version into a major.minor double and list idb sample paths
 * that no longer exist on disk.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Ionic.Zip;
using Ionic.Zlib;
using Nyquest.Tools;
using System.Globalization;

namespace Q_Midi.Model
{
	public partial class QMidiProjectService
	{
		#region private method
		/// <summary>
		/// Copies a MidFile into a new MidiFile: name, selection flag, then markers, tracks and
		/// channels in source order, with each channel's patch changes nested under it. A null
		/// input gives null, and both callers skip null results.
		/// </summary>
		private MidiFile ConvetMidFileToMidiFile(MidFile midFile)
		{
			MidiFile midiFile = null;

			if (midFile != null)
			{
				midiFile = new MidiFile();
				midiFile.Name = midFile.FileName;
				midiFile.IsSelected = midFile.IsSelected;

				// A new Marker is built for each source marker, field by field, so the saved list
				// has the same count and order as MidiMarkers.
				foreach (MidMarker maker in midFile.MidiMarkers)
				{
					Marker marker = new Marker();
					marker.Text = maker.Text;
					marker.AbsoluteTime = maker.AbsoluteTime;
					marker.Color = maker.Color;
					marker.Remark = maker.Remark;
					marker.MarkerType = maker.MarkerType;
					marker.Track = maker.Track;
					midiFile.Markers.Add(marker);
				}

				foreach (MidTrack track in midFile.MidiTracks)
				{
					// Only Number, Key and Volume are carried over for a track; any other track
					// state is not saved.
					Track midiTrack = new Track { Number = track.Number, Key = track.Key, Volume = track.Volume };
					midiFile.Tracks.Add(midiTrack);
				}

				foreach (MidChannel channel in midFile.MidiChannels)
				{
					Channel midiChannel = new Channel { Number = channel.Number, IsConverted = channel.IsConverted };
					// Patch changes stay grouped under the channel they came from, rather than in
					// one flat list on the file.
					foreach (MidPatchChange patchChange in channel.MidPatchChanges)
					{
						PatchChange midiPatchChange = new PatchChange
						{
							IsPercussion = patchChange.IsPercussion,
							OriginalPatch = patchChange.OriginalPatch,
							NewPatch = patchChange.NewPatch
						};
						midiChannel.PatchChanges.Add(midiPatchChange);
					}
					midiFile.Channels.Add(midiChannel);
				}
			}

			return midiFile;
		}

		/// <summary>
		/// Fills an MprFile section by section from the project, in this order: demo configs, MIDI
		/// files, pack files, idb configs, then NY8L-only envelope and instrument files. It then
		/// writes the result to filePath.
		/// </summary>
		private void SaveNewMprFileAs(QMidiProject project, string filePath)
		{
			MprFile mprFile = new MprFile();
			// FormatVersion takes the RevisionVersion value reported by this same new MprFile.
			mprFile.FormatVersion = mprFile.RevisionVersion;
			mprFile.ToolInformation = GetNewMprFileToolInformation();

			// The setting's runtime type picks the matching Generate*DemoConfig call, and the
			// first matching branch wins. A setting of any other type gets no config and is left
			// out of the saved file.
			foreach (IDemoSetting demoSetting in project.DemoSettings)
			{
				if (demoSetting is Ny5PlusDemoSetting)
				{
					Ny5PlusDemoSetting ny5PlusDemoSetting = demoSetting as Ny5PlusDemoSetting;
					Ny5PlusDemoConfig demoConfig = GenerateNy5PlusDemoConfig(ny5PlusDemoSetting);
					mprFile.DemoConfigs.Add(demoConfig);
				}
				else if (demoSetting is Ny6DemoSetting)
				{
					Ny6DemoSetting ny6DemoSetting = demoSetting as Ny6DemoSetting;
					Ny6DemoConfig demoConfig = GenerateNy6DemoConfig(ny6DemoSetting);
					mprFile.DemoConfigs.Add(demoConfig);
				}
				else if (demoSetting is Ny7aDemoSetting)
				{
					Ny7aDemoSetting ny7aDemoSetting = demoSetting as Ny7aDemoSetting;
					Ny7aDemoConfig demoConfig = GenerateNy7aDemoConfig(ny7aDemoSetting);
					mprFile.DemoConfigs.Add(demoConfig);
				}
				else if (demoSetting is Ny7bcDemoSetting)
				{
					Ny7bcDemoSetting ny7bcDemoSetting = demoSetting as Ny7bcDemoSetting;
					Ny7bcDemoConfig demoConfig = GenerateNy7bcDemoConfig(ny7bcDemoSetting);
					mprFile.DemoConfigs.Add(demoConfig);
				}
				else if (demoSetting is Ny8LDemoSetting)
				{
					Ny8LDemoSetting ny8mDemoSetting = demoSetting as Ny8LDemoSetting;
					Ny8LDemoConfig demoConfig = GenerateNy8LDemoConfig(ny8mDemoSetting);
					mprFile.DemoConfigs.Add(demoConfig);
				}
				else if (demoSetting is Nx1DemoSetting)
				{
					Nx1DemoSetting nx1DemoSetting = demoSetting as Nx1DemoSetting;
					Nx1DemoConfig demoConfig = GenerateNx1DemoConfig(nx1DemoSetting);
					mprFile.DemoConfigs.Add(demoConfig);
				}

			}

			// The current config is found by Name only after every config has been added. With
			// duplicate names the first match is chosen, and if nothing matches, Current keeps
			// whatever the new MprFile set.
			if (project.DemoSettings.Current != null)
			{
				foreach (IDemoConfig demoConfig in mprFile.DemoConfigs)
				{
					if (demoConfig.Name == project.DemoSettings.Current.Name)
					{
						mprFile.DemoConfigs.Current = demoConfig;
						break;
					}
				}
			}

			// Files that convert to null are dropped, so the saved count can be lower than the
			// project's count.
			foreach (MidFile midFile in project.MidFiles)
			{
				MidiFile midiFile = ConvetMidFileToMidiFile(midFile);
				if (midiFile != null) mprFile.MidiFiles.Add(midiFile);
			}

			// Each pack is added even when none of its MIDI files convert, which gives an empty
			// pack entry.
			foreach (MidPackFile midPackFile in project.MidPackFiles)
			{
				MidiPackFile midiPackFile = new MidiPackFile();
				midiPackFile.Name = midPackFile.FileName;
				midiPackFile.IsSelected = midPackFile.IsSelected;

				foreach (MidFile midFile in midPackFile.MidFiles)
				{
					MidiFile midiFile = ConvetMidFileToMidiFile(midFile);
					if (midiFile != null) midiPackFile.MidiFiles.Add(midiFile);
				}

				mprFile.MidiPackFiles.Add(midiPackFile);
			}

			// Each idb file becomes one IdbFileConfig holding instruments, percussions and three
			// envelope lists. Each instrument or percussion becomes a PatchConfig with one
			// SubpatchConfig per pitch section or timbre.
			foreach (IdbFile idbFile in project.IdbFiles)
			{
				IdbFileConfig idbFileConfig = new IdbFileConfig();
				idbFileConfig.Name = idbFile.FileName;

				foreach (Instrument instrument in idbFile.Instruments)
				{
					PatchConfig patchConfig = new PatchConfig();
					patchConfig.Name = instrument.Name;
					patchConfig.Number = instrument.Number;

					foreach (PitchSection pitchSection in instrument.PitchSections)
					{
						SubpatchConfig subpatchConfig = new SubpatchConfig();
						subpatchConfig.Name = pitchSection.Name;

						// With no source file, DataLength, SampleRate and VoiceFile stay at their
						// defaults. VoiceFile keeps only the file name, so the saved reference
						// carries no directory.
						if (pitchSection.SourceFile != null)
						{
							subpatchConfig.DataLength = pitchSection.SourceFile.SampleDataLength;
							subpatchConfig.SampleRate = pitchSection.SourceFile.SampleRate;
							subpatchConfig.VoiceFile = Path.GetFileName(pitchSection.SourceFile.FilePath);
						}

						subpatchConfig.SynthesizeTime = pitchSection.SynthesizeWavTime;
						if (pitchSection.EnvFile != null)
						{
							subpatchConfig.EnvFile = Path.GetFileName(pitchSection.EnvFile.FilePath);
						}

						// Each of the three known modes maps to a fixed text. Any other mode value
						// leaves SynthesizeMode unset.
						if (pitchSection.Mode == SynthesizeMode.HeadAndTail)
						{
							subpatchConfig.SynthesizeMode = "Head+Tail";
						}
						else if (pitchSection.Mode == SynthesizeMode.HeadOnly)
						{
							subpatchConfig.SynthesizeMode = "HeadOnly";
						}
						else if (pitchSection.Mode == SynthesizeMode.TailOnly)
						{
							subpatchConfig.SynthesizeMode = "TailOnly";
						}

						// One VoiceSynthesize entry is added per non-null algorithm, in the order
						// NY5Plus, NY6, NY7, NX1, so a section with only NY6 and NX1 gets two
						// entries. Head and Tail are saved as their ToString text.
						if (pitchSection.Ny5PlusEncodeAlgorithm != null)
						{
							VoiceSynthesize voiceSynthesize1 = new VoiceSynthesize();
							voiceSynthesize1.Name = "NY5Plus";
							voiceSynthesize1.HeadCompressAlgorithm = pitchSection.Ny5PlusEncodeAlgorithm.Head.ToString();
							voiceSynthesize1.TailCompressAlgorithm = pitchSection.Ny5PlusEncodeAlgorithm.Tail.ToString();
							subpatchConfig.VoiceSynthesizes.Add(voiceSynthesize1);
						}
						if (pitchSection.Ny6EncodeAlgorithm != null)
						{
							VoiceSynthesize voiceSynthesize2 = new VoiceSynthesize();
							voiceSynthesize2.Name = "NY6";
							voiceSynthesize2.HeadCompressAlgorithm = pitchSection.Ny6EncodeAlgorithm.Head.ToString();
							voiceSynthesize2.TailCompressAlgorithm = pitchSection.Ny6EncodeAlgorithm.Tail.ToString();
                            subpatchConfig.VoiceSynthesizes.Add(voiceSynthesize2);
						}
						if (pitchSection.Ny7EncodeAlgorithm != null)
						{
							VoiceSynthesize voiceSynthesize3 = new VoiceSynthesize();
							voiceSynthesize3.Name = "NY7";
							voiceSynthesize3.HeadCompressAlgorithm = pitchSection.Ny7EncodeAlgorithm.Head.ToString();
							voiceSynthesize3.TailCompressAlgorithm = pitchSection.Ny7EncodeAlgorithm.Tail.ToString();
                            subpatchConfig.VoiceSynthesizes.Add(voiceSynthesize3);
						}
						// The NxpEncodeAlgorithm property is saved under the name "NX1".
						if (pitchSection.NxpEncodeAlgorithm != null)
						{
							VoiceSynthesize voiceSynthesize4 = new VoiceSynthesize();
							voiceSynthesize4.Name = "NX1";
							voiceSynthesize4.HeadCompressAlgorithm = pitchSection.NxpEncodeAlgorithm.Head.ToString();
							voiceSynthesize4.TailCompressAlgorithm = pitchSection.NxpEncodeAlgorithm.Tail.ToString();
							subpatchConfig.VoiceSynthesizes.Add(voiceSynthesize4);
						}
						
						patchConfig.SubpatchConfigs.Add(subpatchConfig);
					}
					idbFileConfig.Instruments.Add(patchConfig);
				}

				// Percussion timbres follow the same mapping as instrument pitch sections, except
				// that no EnvFile name is recorded for them.
				foreach (Percussion percussion in idbFile.Percussions)
				{
					PatchConfig patchConfig = new PatchConfig();
					patchConfig.Name = percussion.Name;
					patchConfig.Number = percussion.Number;

					foreach (Timbre timbre in percussion.Timbres)
					{
						SubpatchConfig subpatchConfig = new SubpatchConfig();
						subpatchConfig.Name = timbre.Name;

						if (timbre.SourceFile != null)
						{
							subpatchConfig.DataLength = timbre.SourceFile.SampleDataLength;
							subpatchConfig.SampleRate = timbre.SourceFile.SampleRate;
							subpatchConfig.VoiceFile = Path.GetFileName(timbre.SourceFile.FilePath);
						}

						subpatchConfig.SynthesizeTime = timbre.SynthesizeWavTime;

						if (timbre.Mode == SynthesizeMode.HeadAndTail)
						{
							subpatchConfig.SynthesizeMode = "Head+Tail";
						}
						else if (timbre.Mode == SynthesizeMode.HeadOnly)
						{
							subpatchConfig.SynthesizeMode = "HeadOnly";
						}
						else if (timbre.Mode == SynthesizeMode.TailOnly)
						{
							subpatchConfig.SynthesizeMode = "TailOnly";
						}

						if (timbre.Ny5PlusEncodeAlgorithm != null)
						{
							VoiceSynthesize voiceSynthesize1 = new VoiceSynthesize();
							voiceSynthesize1.Name = "NY5Plus";
							voiceSynthesize1.HeadCompressAlgorithm = timbre.Ny5PlusEncodeAlgorithm.Head.ToString();
							voiceSynthesize1.TailCompressAlgorithm = timbre.Ny5PlusEncodeAlgorithm.Tail.ToString();
							subpatchConfig.VoiceSynthesizes.Add(voiceSynthesize1);
						}
						if (timbre.Ny6EncodeAlgorithm != null)
						{
							VoiceSynthesize voiceSynthesize2 = new VoiceSynthesize();
							voiceSynthesize2.Name = "NY6";
							voiceSynthesize2.HeadCompressAlgorithm = timbre.Ny6EncodeAlgorithm.Head.ToString();
							voiceSynthesize2.TailCompressAlgorithm = timbre.Ny6EncodeAlgorithm.Tail.ToString();
							subpatchConfig.VoiceSynthesizes.Add(voiceSynthesize2);
						}
						if (timbre.Ny7EncodeAlgorithm != null)
						{
							VoiceSynthesize voiceSynthesize3 = new VoiceSynthesize();
							voiceSynthesize3.Name = "NY7";
							voiceSynthesize3.HeadCompressAlgorithm = timbre.Ny7EncodeAlgorithm.Head.ToString();
							voiceSynthesize3.TailCompressAlgorithm = timbre.Ny7EncodeAlgorithm.Tail.ToString();
							subpatchConfig.VoiceSynthesizes.Add(voiceSynthesize3);
						}
						if (timbre.NxpEncodeAlgorithm != null)
						{
							VoiceSynthesize voiceSynthesize4 = new VoiceSynthesize();
							voiceSynthesize4.Name = "NX1";
							voiceSynthesize4.HeadCompressAlgorithm = timbre.NxpEncodeAlgorithm.Head.ToString();
							voiceSynthesize4.TailCompressAlgorithm = timbre.NxpEncodeAlgorithm.Tail.ToString();
							subpatchConfig.VoiceSynthesizes.Add(voiceSynthesize4);
						}

						patchConfig.SubpatchConfigs.Add(subpatchConfig);
					}
					idbFileConfig.Percussions.Add(patchConfig);
				}

				// The three envelope lists are added as the same objects from the idb file. They
				// are not rebuilt into save-side types.
				foreach (EnvFile envFile in idbFile.Ev1Files)
				{
					idbFileConfig.Ev1Files.Add(envFile);
				}

				foreach (EnvFile envFile in idbFile.Ev2Files)
				{
					idbFileConfig.Ev2Files.Add(envFile);
				}

				foreach (AdsrEnvFile envFile in idbFile.EnvFiles)
				{
					idbFileConfig.EnvFiles.Add(envFile);
				}

				mprFile.IdbFileConfigs.Add(idbFileConfig);

			}

			// The idb configs were named from FileName above, so comparing against
			// CurrentIdbFile.FileName finds the config built from that file. The first match wins.
			if (project.CurrentIdbFile != null)
			{
				foreach (IdbFileConfig config in mprFile.IdbFileConfigs)
				{
					if (config.Name == project.CurrentIdbFile.FileName)
					{
						mprFile.IdbFileConfigs.Current = config;
						break;
					}
				}
			}

			//NY8L EnvFile and Ins File
			if (GetIcSeries(project.DemoSettings.Current) == IcSeries.NY8L)
			{
				// Project-level envelope and instrument files are saved only when the current demo
				// setting's series is NY8L. Envelopes keep just the file name, and instrument
				// files keep the file name plus BasePitch.
				foreach (EnvFile envFile in project.EnvFiles)
				{
					EnvelpoeFile envelopeFile = new EnvelpoeFile { Name = Path.GetFileName(envFile.FilePath) };
					mprFile.EnvelpoeFiles.Add(envelopeFile);
				}

				foreach (WavFile insFile in project.InsFiles)
				{
					InstrumentFile instrumentFile = new InstrumentFile
					{
						Name = Path.GetFileName(insFile.FilePath),
						BasePitch = insFile.BasePitch
					};
					mprFile.InstrumentFiles.Add(instrumentFile);
				}

			}
			
			// All sections must be filled before this call, because the writer receives the
			// finished object.
			MprFileWriter mprFileWriter = new MprFileWriter();
			mprFileWriter.Write(mprFile, filePath);
			// Dropping the reference before GC.Collect lets the forced collection reclaim the
			// whole object graph built above.
			mprFile = null;
			GC.Collect();
		}
		#endregion


		#region private method
		/// <summary>
		/// Keeps only Major and Minor and parses them as a decimal number. For example, Version
		/// 3.4.2 becomes "3.4", which becomes 3.4. InvariantCulture makes the dot parse as the
		/// decimal separator whatever the machine's locale is.
		/// </summary>
		private double ConvertVersion(Version version)
		{
			return Convert.ToDouble(version.Major.ToString() + "." + version.Minor.ToString(), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Returns every referenced sample path for which File.Exists is false. It checks the idb's
		/// own SourceFiles first, then the pitch section and timbre source files. An empty list
		/// means every checked file was found. File.Exists also reports false for paths it cannot
		/// access, so those paths are listed too.
		/// </summary>
		private List<string> CheckIdbSourceFileExist(IdbFile idbFile)
		{
			List<string> paths = new List<string>();
			foreach (WavFile wavFile in idbFile.SourceFiles)
			{
				// Paths from SourceFiles are added without a duplicate check.
				if (!File.Exists(wavFile.FilePath))
				{
					paths.Add(wavFile.FilePath);
				}
			}
			foreach (Instrument instrument in idbFile.Instruments)
			{
				foreach (PitchSection pitchSection in instrument.PitchSections)
				{
					// A null SourceFile is skipped. The Contains check stops a path from being
					// added again when it is already listed, using an exact, case-sensitive string
					// compare.
					if (pitchSection.SourceFile != null &&
						!File.Exists(pitchSection.SourceFile.FilePath) && !paths.Contains(pitchSection.SourceFile.FilePath))
					{
						paths.Add(pitchSection.SourceFile.FilePath);
					}
				}
			}
			foreach (Percussion percussion in idbFile.Percussions)
			{
				foreach (Timbre timbre in percussion.Timbres)
				{
					if (timbre.SourceFile != null &&
						!File.Exists(timbre.SourceFile.FilePath) && !paths.Contains(timbre.SourceFile.FilePath))
					{
						paths.Add(timbre.SourceFile.FilePath);
					}
				}
			}
			return paths;
		}
		#endregion
	}
}
