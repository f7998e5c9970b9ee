/*
 * Builds the synthesis preview of an instrument editor. It turns the tail editor's samples into a
 * source run and shapes that run with an amplitude envelope, which can have generated vibrato
 * nodes spliced in. It also draws the vertical ruler and moves envelopes in and out of .ev2, .env
 * and .adsr_env files. GenerateSynthesizeEditorOriginalSamples fills
 * _synthesizeEditorOriginalSamples, which GenerateSynthesizeEditorSynthesizeSamples and its
 * vibrato variant then scale into _synthesizeEditorSynthesizeSamples, so the source must be built
 * before the scaling reads it. Inside the editor, amplitude nodes hold sample indices and sample
 * values, while files hold milliseconds and percentages, so import and export convert between the
 * two. Drawn items go into bound collections that are announced with RaisePropertyChanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Q_Midi.Service;
using Q_Midi.Utility;
using Q_Midi.SharedComponent.Utility;
using Ellipse = System.Windows.Shapes.Ellipse;
using Line = System.Windows.Shapes.Line;

namespace Q_Midi.ViewModel
{
    public partial class InstrumentEditorViewModel : ViewModelBase
    {
		/// <summary>
		/// Imports an envelope file chosen by the user and does nothing while playback runs.
		/// NY5Plus Lite projects take an .adsr_env that directly replaces the amplitude and pitch
		/// envelopes. Every other case opens an .ev2 (or, on NY5Plus, a .env) and hands it to
		/// SynthesizeEditorImportAdsrEnvFile. Any exception while reading ends in a generic error
		/// box, and the content-changed report is sent only once the envelope has been applied.
		/// </summary>
		private void ExecuteSynthesizeEditorImport()
		{
			// 如正在播放合成则返回
			if (_synthesizeEditorIsPlaying) { return; }

			// 显示.ev2/.adsr_env导入对话框
			string initialDir = _projectService.GetProjectDirectory();
			string importFileName = string.Empty;
			bool adsrEnv = false;
			// In a NY5Plus Lite project the file kind becomes .adsr_env; a non-null _timbre there
			// means the editor holds a sound inside that project, and the command stops before any
			// dialog opens.
			if (_icSeries == IcSeries.NY5Plus && ((_projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting) as Ny5PlusDemoSetting).Type == ProjectType.Lite)
			{
				// 顶层Touch Lite project(而非Touch Lite project中的音源)没有.ev2
				if (_timbre != null) { return; }
				adsrEnv = true;
			}
			if (adsrEnv)
			{
				importFileName = _dialogService.ImportAdsrEnv(initialDir);
			}
			else
			{
				importFileName = _dialogService.ImportEv2(initialDir);
			}
			// An empty name from the dialog ends the command with nothing changed.
			if (importFileName != string.Empty)
			{
				// 波形文件名（用在.ev2文件，扩展名可以.wav也可以是.bin）要求全部是半角的英文字符
				if (!AppUtility.CheckSubpatchWavFileName(Path.GetFileNameWithoutExtension(importFileName)))
				{
					MessageBox.Show(MessageService.GetMessage(79), "Q-MIDI 4.60", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}

				// 读取文件
				try
				{
					// 导入.env 或者 .ev2
					EnvFile envFile = null;
					// The .env branch is taken only on NY5Plus; any other extension or series goes
					// through OpenEnvFileEx.
					if (importFileName.ToLower().EndsWith(".env") && _icSeries == IcSeries.NY5Plus)
					{
						envFile = _projectService.OpenNy5EnvFile(importFileName);
						if (envFile != null)
						{
							envFile.WavFile = _wavFile;

							// 在包络起点添加3个坐标点，第1个是音高合成完成点，第2个点
							// 代表从第一个点到第二个点越变越平滑的10ms间隔，第3个点
							// 与第一个节点的间隔是WAV文件的循环开始点与整个WAV文件
							// 播放完成的间隔(End-Start)
							double timeOfTailLen = WavUtility.SampleIndexToMs(_tailEditorLoopRange.Start, _wavFile.SampleRate);
							LineNode pitchNode1 = new LineNode(0, 100);
							LineNode pitchNode2 = new LineNode(pitchNode1.Abscissa + timeOfTailLen, 100);
							LineNode pitchNode3 = new LineNode(pitchNode2.Abscissa + 10, 100);
							foreach (INode node in envFile.EnvNodes)
							{
								node.Abscissa += pitchNode3.Abscissa;
							}
							// 插入节点必须从后往前插否则横坐标值顺序会乱
							envFile.EnvNodes.Insert(0, pitchNode3);
							envFile.EnvNodes.Insert(0, pitchNode2);
							envFile.EnvNodes.Insert(0, pitchNode1);

							// With the added nodes at indices 0 to 2, attack spans nodes 0 to 1,
							// decay spans 1 to 2, and release runs from node 2 to the last node;
							// this code sets no sustain range.
							envFile.ADSR = new ADSR();
							envFile.ADSR.Attack = new Range(0, 1);
							envFile.ADSR.Decay = new Range(1, 2);
							envFile.ADSR.Release = new Range(2, envFile.EnvNodes.Count - 1);
						}
					}
					else
					{
						envFile = _projectService.OpenEnvFileEx(importFileName);
					}
					// A null result from either open call is reported with the file name in
					// message 2018.
					if (envFile == null)
					{
						string[] param = new string[2] { Path.GetFileName(importFileName), "Q-MIDI" };
						string message = MessageService.GetMessage(2018, param);
						_dialogService.ShowMessageBox(message, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Error);
					}
					else
					{
						// 检查节点数量
						if(envFile.EnvNodes.Count < 2)
						{
							// With fewer than two nodes there is nothing to interpolate between,
							// so the import stops without touching the editor or reporting a
							// change.
							string[] param = new string[1] { Path.GetFileName(importFileName) };
							MessageBox.Show(MessageService.GetMessage(1053, param), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Error);
							return;
						}

						// 导入.adsr_env
						if (adsrEnv)
						{
							// 删除原有的幅度包络
							_synthesizeEditorAmplitudeNodes.Clear();

							// 导入幅度包络
							for (int i = 0; i < envFile.EnvNodes.Count; i++)
							{
								// Each file node carries milliseconds and a percentage and becomes
								// a node in sample index and sample value at the WAV's rate,
								// keeping its curve or line kind.
								INode envNode = envFile.EnvNodes[i];
								long sampleIndex = WavUtility.MsToSampleIndex(envNode.Abscissa, _wavFile.SampleRate);
								int sampleValue = WavUtility.PercentageToSampleValue(envNode.Ordinate);
								INode node = null;
								if (envNode is CurveNode)
								{
									node = new CurveNode(sampleIndex, sampleValue);
								}
								else
								{
									node = new LineNode(sampleIndex, sampleValue);
								}
								_synthesizeEditorAmplitudeNodes.Add(node);
							}
							// The old attack/decay, sustain and release ranges belonged to the
							// replaced nodes, so they are cleared.
							_synthesizeEditorAttackDecayRange = null;
							_synthesizeEditorSustainRange = null;
							_synthesizeEditorReleaseRange = null;

							// 同时删除和更新音高包络
							if (_pitchSection != null)
							{
								// 清除原音高包络节点
								if (_pitchSection.EnvFile != null)
								{
									// The pitch envelope keeps the file's own millisecond and
									// percentage values rather than the converted sample units,
									// and curve nodes are marked EnvNodeType.Curve; this runs only
									// when the pitch section already has an EnvFile.
									_pitchSection.EnvFile.EnvNodes.Clear();
									foreach (INode node in envFile.EnvNodes)
									{
										EnvNode envNode = new EnvNode() { Abscissa = node.Abscissa, Ordinate = node.Ordinate };
										if (node is CurveNode)
										{
											envNode.Type = EnvNodeType.Curve;
										}
										_pitchSection.EnvFile.EnvNodes.Add(envNode);
									}
								}
								// 清除原音高包络ADSR设定
								_pitchSection.AttackDecayRange = null;
								_pitchSection.SustainRange = null;
								_pitchSection.ReleaseRange = null;
							}

							// 最后删除和更新音高、幅度包络长度
							if (_synthesizeEditorAmplitudeNodes.Count > 0 && _pitchSection != null)
							{
								// The synthesis length only grows here: if the last node lies past
								// _synthesizeSampleCount, the count becomes its index plus one and
								// the ruler ends at that index. The pitch time becomes that node's
								// position in ms, rounded half up to a whole number; a last node
								// at 44100 gives a count of 44101.
								INode lastNode = _synthesizeEditorAmplitudeNodes[_synthesizeEditorAmplitudeNodes.Count - 1];
								if (lastNode.Abscissa > _synthesizeSampleCount)
								{
									_synthesizeSampleCount = (long)(lastNode.Abscissa + 1);
									_synthesizeEditorHRulerProperties.Maximum = _synthesizeSampleCount - 1;
									double timeOfSynthesizeWav = WavUtility.SampleIndexToMs((long)lastNode.Abscissa, _wavFile.SampleRate);
									if (timeOfSynthesizeWav % 1 != 0)
									{
										timeOfSynthesizeWav = (int)(timeOfSynthesizeWav + 0.5);
									}
									_pitchSection.SynthesizeWavTime = timeOfSynthesizeWav;
								}
							}

							// 重绘合成包络
							GenerateSynthesizeEditorSynthesizeSamples();
							// Only the amplitude-scaled samples and the drawn content are rebuilt
							// here; _synthesizeEditorOriginalSamples is left as it is.
							GenerateSynthesizeEditorContent();
						}
						else
						{
							// 导入幅度包络、BPV、PRM、Pitch包络、Vibrato参数
							SynthesizeEditorImportAdsrEnvFile(envFile);
						}

						// 报告包络发生变化
						_communicatingService.ReportContentChanged();
					}
				}
				catch (Exception ex)
				{
					string info = ex.Message;
					MessageBox.Show(MessageService.GetMessage(51), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
		}

		/// <summary>
		/// Exports the amplitude envelope to a file and does nothing while playback runs. NY5Plus
		/// Lite projects write an .adsr_env without WAV or ADSR data, and only after the envelopes
		/// pass a completeness check. Every other case writes an .ev2 with the current WAV file and
		/// the ranges from GetADSR. Both paths go through ExportAdsrEnvFile, and any exception
		/// shows message 31.
		/// </summary>
		private void ExecuteSynthesizeEditorExport()
		{
			// 如正在播放合成则返回
			if (_synthesizeEditorIsPlaying) { return; }

			// 如当前是Touch Lite project则不能合成空包络
			string initialDir = _projectService.GetProjectDirectory();
			string exportFileName = string.Empty;
			ADSR adsr = null;
			WavFile wavFile = null;
			bool adsrEnv = false;
			if (_icSeries == IcSeries.NY5Plus && ((_projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting) as Ny5PlusDemoSetting).Type == ProjectType.Lite)
			{
				// 检查包络节点数量
				bool checkFlag = true;
				// The check fails when a pitch section exists without an EnvFile or when fewer
				// than two amplitude nodes exist; it runs before the _timbre test, so a sound
				// inside a Lite project can also see message 85.
				if (_pitchSection != null && _pitchSection.EnvFile == null)
				{
					checkFlag = false;
				}
				if (_synthesizeEditorAmplitudeNodes.Count < 2)
				{
					checkFlag = false;
				}
				if (checkFlag == false)
				{
					MessageBox.Show(MessageService.GetMessage(85), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}

				// 顶层Touch Lite project(而非Touch Lite project中的音源)没有.ev2
				if (_timbre != null) { return; }
				adsrEnv = true;
			}
			if (adsrEnv)
			{
				exportFileName = _dialogService.ExportAdsrEnv(initialDir);
			}
			else
			{
				exportFileName = _dialogService.ExportEv2(initialDir);
				wavFile = _wavFile;
				// 获取组合包络参数
				adsr = GetADSR();
			}
			if (exportFileName != string.Empty)
			{
				// 波形文件名（用在.ev2文件，扩展名可以.wav也可以是.bin）要求全部是半角的英文字符
				if (!AppUtility.CheckSubpatchWavFileName(Path.GetFileNameWithoutExtension(exportFileName)))
				{
					MessageBox.Show(MessageService.GetMessage(79), "Q-MIDI 4.60", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}

				// 保存文件
				try
				{
					// Each amplitude node is converted back to file units, its sample index to
					// milliseconds and its sample value to a whole percentage, keeping its curve
					// or line kind.
					var nodeList = new System.Collections.Generic.List<INode>();
					foreach (INode node in _synthesizeEditorAmplitudeNodes)
					{
						double timeOfSourceWav = SampleIndexToMs(node.Abscissa);
						double percentageOfSourceWav = WavUtility.SampleValueToPercentage(node.Ordinate);
						// Fractional percentages round half away from zero and are then clamped to
						// 0..100, so 49.5 becomes 50 and 104.2 becomes 100.
						if (percentageOfSourceWav % 1 != 0)
						{
							percentageOfSourceWav = Math.Round(percentageOfSourceWav, MidpointRounding.AwayFromZero);
						}
						if (percentageOfSourceWav < 0)
						{
							percentageOfSourceWav = 0;
						}
						else if (percentageOfSourceWav > 100)
						{
							percentageOfSourceWav = 100;
						}
						INode newNode = null;
						if (node is CurveNode)
						{
							newNode = new CurveNode(timeOfSourceWav, percentageOfSourceWav);
						}
						else
						{
							newNode = new LineNode(timeOfSourceWav, percentageOfSourceWav);
						}
						if (newNode != null)
						{
							nodeList.Add(newNode);
						}
					}
					_projectService.ExportAdsrEnvFile(exportFileName, wavFile, nodeList, adsr);
				}
				catch (Exception ex)
				{
					string info = ex.Message;
					string str = MessageService.GetMessage(31);
					_dialogService.ShowMessageBox(str, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
		}

		/// <summary>
		/// Opens the vibrato dialog for the current pitch section and copies delay, depth,
		/// frequency and the enabled flag back into the existing Vibrato object, so anything
		/// holding that object sees the new values. A null dialog result changes nothing, and
		/// without a pitch section nothing happens.
		/// </summary>
		private void ExecuteVibratoSettings()
		{
			if (_pitchSection != null)
			{
				VibratoSettings settings = _dialogService.EditVibratoSettings(_pitchSection.Vibrato);
				if (settings != null)
				{
					_pitchSection.Vibrato.Delay = settings.Delay;
					_pitchSection.Vibrato.Depth = settings.Depth;
					_pitchSection.Vibrato.Frequency = settings.Frequency;
					_pitchSection.Vibrato.IsEnabled = settings.IsEnabled;
				}
			}
		}

		/// <summary>
		/// Builds _vibratoNodes across the sustain range, leaving the list untouched when
		/// _synthesizeEditorSustainRange is null. Nodes start at the sustain start and step one
		/// vibrato period apart, all at the depth converted to a sample value. The sustain end is
		/// appended when the steps stop short of it, and if only one step fits the list becomes
		/// just the start and end nodes.
		/// </summary>
		private void GenerateVibratoNodes(VibratoSettings settings)
		{
			// 生成虚拟颤音
			if (_synthesizeEditorSustainRange != null)
			{
				_vibratoNodes.Clear();
				long end = _synthesizeEditorSustainRange.End;
				long start = _synthesizeEditorSustainRange.Start;
				double sampleValue = WavUtility.DbToSampleValue(settings.Depth);
				double periodOfVibrato = (double)1000 / settings.Frequency;
				// The period in ms is turned into a sample step: 4 Hz gives 250 ms, and pointer
				// then advances by that many samples per node.
				int lengthOfSample = SynthesizeEditorMsToSampleIndex(periodOfVibrato);

				// 颤音区从持续区起点向后生成虚拟颤音，
				long pointer = (long)_synthesizeEditorSustainRange.Start;
				while (pointer <= _synthesizeEditorSustainRange.End)
				{
					// 颤音区的振幅由原开始点和原结束点坐标绘取
					INode node = new LineNode((double)pointer, sampleValue);
					_vibratoNodes.Add(node);
					pointer += lengthOfSample;
				}
				// 颤音区的振幅由原结束点坐标绘取
				if (_vibratoNodes.Count > 1)
				{
					if (_vibratoNodes[_vibratoNodes.Count - 1].Abscissa < _synthesizeEditorSustainRange.End)
					{
						INode node = new LineNode((double)_synthesizeEditorSustainRange.End, sampleValue);
						_vibratoNodes.Add(node);
					}
				}
				else
				{
					_vibratoNodes.Clear();
					INode node1 = new LineNode((double)_synthesizeEditorSustainRange.Start, sampleValue);
					INode node2 = new LineNode((double)_synthesizeEditorSustainRange.End, sampleValue);
					_vibratoNodes.Add(node1);
					_vibratoNodes.Add(node2);
				}
			}
		}

		/// <summary>
		/// Rebuilds the vibrato markers from _vibratoNodes. Each node becomes a canvas point and an
		/// 8 by 8 aqua ellipse, with the node kept in the ellipse's Tag; the change notices let
		/// bound views pick up the refilled collections.
		/// </summary>
		private void GenerateVibratoCanvas()
		{
			_editWavAreaVibratoPoints.Clear();
			_editWavAreaVibratoEllipses.Clear();
			foreach (INode node in _vibratoNodes)
			{
				// 绘制检测的点
				double posX = SynthesizeEditorSampleIndexToPosX(node.Abscissa);
				double posY = SynthesizeEditorSampleValueToPosY(node.Ordinate);
				Point point = new Point(posX, posY);
				_editWavAreaVibratoPoints.Add(point);

				Ellipse ellipse = new Ellipse();
				ellipse.Width = 8;
				ellipse.Height = 8;
				ellipse.Fill = Brushes.Aqua;
				ellipse.StrokeThickness = 1;
				ellipse.Stroke = Brushes.Aqua;
				ellipse.Tag = node;
				_editWavAreaVibratoEllipses.Add(ellipse);
				// Offsetting by half the width and height centres the ellipse on the point instead
				// of placing its corner there.
				Canvas.SetLeft(ellipse, posX - ellipse.Width / 2);
				Canvas.SetTop(ellipse, posY - ellipse.Height / 2);
			}
			RaisePropertyChanged("EditWavAreaVibratoPoints");
			RaisePropertyChanged("EditWavAreaVibratoEllipses");
		}

		/// <summary>
		/// Recomputes the synthesized samples with vibrato nodes standing in for the amplitude
		/// nodes inside the sustain range. It runs only when EnableVibrato is set and at least two
		/// vibrato nodes exist; otherwise _synthesizeEditorSynthesizeSamples is left as it was.
		/// </summary>
		private void GenerateSynthesizeEditorSynthesizeSamplesWithVibrato()
		{
			if (EnableVibrato && _vibratoNodes.Count > 1)
			{
				INode sustainStartNode = _vibratoNodes[0];  // 获取持续区起点节点
				INode sustainEndNode = _vibratoNodes[_vibratoNodes.Count - 1]; // 获取持续区结束节点
				int startIndex = -1;    // 记义振幅合成区起点索引
				int endIndex = -1;      // 记义振幅合成区结束点索引
				// startIndex is the first amplitude node at or after the vibrato start; a node
				// exactly on the start is dropped, while one strictly after it is kept by pointing
				// one past it. With nodes at 0, 500 and 2000 and vibrato from 500, startIndex is
				// 1; with vibrato from 400 it is 2.
				foreach (INode node in _synthesizeEditorAmplitudeNodes)
				{
					// 持续区起点与原幅度包络节点重合
					if (node.Abscissa >= sustainStartNode.Abscissa)
					{
						int localIndex = _synthesizeEditorAmplitudeNodes.IndexOf(node);
						if (node.Abscissa == sustainStartNode.Abscissa)
						{
							startIndex = localIndex;
						}
						else
						{
							startIndex = localIndex + 1;
						}
						break;
					}
				}
				// endIndex mirrors this from the back: a node exactly on the vibrato end is
				// dropped, and the last node before the end is kept by stepping one back.
				for (int i = _synthesizeEditorAmplitudeNodes.Count - 1; i >= 0; i--)
				{
					INode node = _synthesizeEditorAmplitudeNodes[i];
					// 持续区结束与原包络节点重合
					if (node.Abscissa <= sustainEndNode.Abscissa)
					{
						if (node.Abscissa == sustainEndNode.Abscissa)
						{
							endIndex = i;
						}
						else
						{
							endIndex = i - 1;
						}
						break;
					}
				}
				// Nodes whose index lies in startIndex..endIndex are dropped and the rest are
				// copied as LineNodes, so curve kinds do not carry into this envelope; an empty
				// index range drops nothing.
				if (startIndex != -1 && endIndex != -1)
				{
					// 去掉原包络点，只保留持续区起点、结束点之间的颤音的点
					List<INode> newNodes = new List<INode>();
					for (int i = 0; i < _synthesizeEditorAmplitudeNodes.Count; i++)
					{
						if (i >= startIndex && i <= endIndex)
						{
						}
						else
						{
							INode node = _synthesizeEditorAmplitudeNodes[i];
							newNodes.Add(new LineNode(node.Abscissa, node.Ordinate));
						}
					}
					// 找到颤音起始点之后第一个原始包络节点的插入位置
					foreach (INode node in newNodes)
					{
						// The vibrato nodes go in before the first kept node lying after the
						// vibrato start; if no kept node lies after it, they are not inserted.
						if (node.Abscissa > sustainStartNode.Abscissa)
						{
							int localIndex = newNodes.IndexOf(node);
							newNodes.InsertRange(localIndex, _vibratoNodes);
							break;
						}
					}
					// 绘制颤音包络
					_synthesizeEditorSynthesizeSamples.Clear();
					// Sampling then follows the same interpolate, scale, round and clamp steps as
					// GenerateSynthesizeEditorSynthesizeSamples, but over the merged node list.
					for (int i = 0; i < _synthesizeEditorOriginalSamples.Count; i++)
					{
						int sampleAmplitude = _synthesizeEditorOriginalSamples[i];
						foreach (INode node in newNodes)
						{
							if (node.Abscissa >= i)
							{
								double max = 0;
								if (node.Abscissa > i)
								{
									int index = newNodes.IndexOf(node);
									if ((index - 1) >= 0)
									{
										INode prevNode = newNodes[index - 1];
										max = (int)(prevNode.Ordinate + (i - prevNode.Abscissa) * (node.Ordinate - prevNode.Ordinate) / (node.Abscissa - prevNode.Abscissa) + 0.5);
									}
									else
									{
										max = (int)node.Ordinate;
									}
								}
								else
								{
									max = (int)node.Ordinate;
								}
								double amplitude = max / 32767 * _synthesizeEditorOriginalSamples[i];
								if (amplitude % 1 != 0)
								{
									if (amplitude >= 0)
									{
										sampleAmplitude = (int)(amplitude + 0.5);
									}
									else
									{
										sampleAmplitude = (int)(amplitude - 0.5);
									}
								}
								else
								{
									sampleAmplitude = (int)amplitude;
								}
								if (sampleAmplitude > 32767)
								{
									sampleAmplitude = 32767;
								}
								else if (sampleAmplitude < -32768)
								{
									sampleAmplitude = -32768;
								}

								_synthesizeEditorSynthesizeSamples.Add(sampleAmplitude);
								break;
							}
						}
					}
				}
			}
		}            
                
		/// <summary>
		/// Fills _synthesizeEditorOriginalSamples from _tailEditorSynthesizeSamples according to
		/// the synthesis mode and sets _synthesizeEditorLoopRange to match. The list is cleared
		/// first and stays empty when the tail samples are empty. HeadAndTail, and TailOnly for
		/// long timbres, repeat the loop to reach _synthesizeSampleCount, and HeadOnly copies
		/// everything once. Without a loop range only HeadOnly produces samples.
		/// </summary>
		private void GenerateSynthesizeEditorOriginalSamples()
		{
			_synthesizeEditorOriginalSamples.Clear();
			if (_tailEditorSynthesizeSamples.Count <= 0)
			{
				return;
			}
			// The loop ends are ordered by min and max; when the end lies past the WAV's last
			// sample, the range is rewritten to end there, using a start clamped to 0.
			if (_tailEditorLoopRange != null)
			{
				long start = Math.Min(_tailEditorLoopRange.Start, _tailEditorLoopRange.End);
				long end = Math.Max(_tailEditorLoopRange.Start, _tailEditorLoopRange.End);
				if (start < 0)
				{
					start = 0;
				}
				if (end >= _wavFile.Samples.Count)
				{
					_tailEditorLoopRange = new Range(start, _wavFile.Samples.Count - 1);
				}
			}

			switch (_synthesizeEditorSynthesizeMode)
			{
				// 头尾同步，取头尾需要长度2倍的音
				case SynthesizeMode.HeadAndTail:
					if (_tailEditorLoopRange != null)
					{
						long start = Math.Min(_tailEditorLoopRange.Start, _tailEditorLoopRange.End);
						long end = Math.Max(_tailEditorLoopRange.Start, _tailEditorLoopRange.End);
						if (end >= _wavFile.Samples.Count)
						{
							_tailEditorLoopRange = new Range(start, _wavFile.Samples.Count - 1);
							end = _wavFile.Samples.Count - 1;
						}

						// newSamples holds the loop itself, inclusive of both ends; a loop of
						// 100..199 gives 100 samples.
						long loopLength = end - start + 1;
						int[] newSamples = new int[loopLength];
						_tailEditorSynthesizeSamples.CopyTo((int)start, newSamples, 0, (int)loopLength);

						// generate prepend samples
						int[] prependSamples = null;
						// The head runs from sample 0 through the loop start inclusive, so start
						// 100 gives 101 samples; a loop starting at 0 has no head.
						if (start > 0)
						{
							prependSamples = new int[start + 1];
							_tailEditorSynthesizeSamples.CopyTo(0, prependSamples, 0, prependSamples.Length);
						}

						// When the target length is shorter than the head, only the first
						// _synthesizeSampleCount source samples are taken.
						if (prependSamples != null)
						{
							if (_synthesizeSampleCount < prependSamples.Length)
							{
								var synthesizeSamples = new int[_synthesizeSampleCount];
								_tailEditorSynthesizeSamples.CopyTo(0, synthesizeSamples, 0, (int)_synthesizeSampleCount);
								_synthesizeEditorOriginalSamples.AddRange(synthesizeSamples);
							}
							else
							{
								_synthesizeEditorOriginalSamples.AddRange(prependSamples);
								if (_synthesizeEditorOriginalSamples.Count != _synthesizeSampleCount)
								{
									// Filling resumes at newSamples[1] because the head already
									// ended with the loop's first sample, then wraps to 0; a
									// one-sample loop wraps at once. With start 100, end 199 and a
									// count of 300, the output is samples 0..100, then 101..199,
									// then 100..199.
									int index = 1;
									if (index >= newSamples.Length)
									{
										index = 0;
									}
									while (_synthesizeEditorOriginalSamples.Count < _synthesizeSampleCount)
									{
										_synthesizeEditorOriginalSamples.Add(newSamples[index]);
										index++;
										if (index >= newSamples.Length)
										{
											index = 0;
										}
									}
								}
							}
						}
						else
						{
							// Without a head, the output is the loop cut to the target length, or
							// repeated from its first sample until it reaches that length.
							if (_synthesizeSampleCount < newSamples.Length)
							{
								for (int i = 0; i < _synthesizeSampleCount; i++)
								{
									_synthesizeEditorOriginalSamples.Add(newSamples[i]);
								}
							}
							else
							{
								_synthesizeEditorOriginalSamples.AddRange(newSamples);
								if (_synthesizeSampleCount > newSamples.Length)
								{
									int index = 0;
									while (_synthesizeEditorOriginalSamples.Count < _synthesizeSampleCount)
									{
										_synthesizeEditorOriginalSamples.Add(newSamples[index]);
										index++;
										if (index >= newSamples.Length)
										{
											index = 0;
										}
									}
								}
							}
						}

						// The loop range stays in source positions because the output starts at
						// sample 0 of the source.
						_synthesizeEditorLoopRange = new Range(start, end);
					}
					break;

				// The whole tail sample list is taken once, whatever _synthesizeSampleCount is.
				case SynthesizeMode.HeadOnly:
					_synthesizeEditorOriginalSamples.AddRange(_tailEditorSynthesizeSamples);
					if (_tailEditorLoopRange != null)
					{
						long start = Math.Min(_tailEditorLoopRange.Start, _tailEditorLoopRange.End);
						long end = Math.Max(_tailEditorLoopRange.Start, _tailEditorLoopRange.End);
						_synthesizeEditorLoopRange = new Range(start, end);
					}
					break;

				case SynthesizeMode.TailOnly:
					if (_tailEditorLoopRange != null)
					{
						long start = Math.Min(_tailEditorLoopRange.Start, _tailEditorLoopRange.End);
						long end = Math.Max(_tailEditorLoopRange.Start, _tailEditorLoopRange.End);
						if (end >= _wavFile.Samples.Count)
						{
							_tailEditorLoopRange = new Range(start, _wavFile.Samples.Count - 1);
							end = _wavFile.Samples.Count - 1;
						}
						long loopLength = end - start + 1;
						int[] newSamples = new int[loopLength];
						_tailEditorSynthesizeSamples.CopyTo((int)start, newSamples, 0, (int)loopLength);

						// Long timbres are cut or repeated to _synthesizeSampleCount, Short
						// timbres get a single pass of the loop, and any other timbre type leaves
						// the list empty.
						if (_synthesizeEditorTimbreType == TimbreType.Long)
						{
							if (_synthesizeSampleCount < newSamples.Length)
							{
								for (int i = 0; i < _synthesizeSampleCount; i++)
								{
									_synthesizeEditorOriginalSamples.Add(newSamples[i]);
								}
							}
							else
							{
								_synthesizeEditorOriginalSamples.AddRange(newSamples);
								if (_synthesizeSampleCount > newSamples.Length)
								{
									int index = 0;
									while (_synthesizeEditorOriginalSamples.Count < _synthesizeSampleCount)
									{
										_synthesizeEditorOriginalSamples.Add(newSamples[index]);
										index++;
										if (index >= newSamples.Length)
										{
											index = 0;
										}
									}
								}
							}
						}
						else if (_synthesizeEditorTimbreType == TimbreType.Short)
						{
							_synthesizeEditorOriginalSamples.AddRange(newSamples);
						}
						// The output begins at the loop start, so the loop range is rebased to
						// 0..(end - start).
						_synthesizeEditorLoopRange = new Range(0, (end - start));
					}
					break;
			}
		}
                
		/// <summary>
		/// Scales every source sample by the amplitude envelope. For sample i it takes the first
		/// node at or past i and interpolates linearly from the node before it, adding 0.5 and
		/// truncating. It multiplies the sample by that level over 32767, rounds half away from
		/// zero and clamps to the 16-bit range. Samples past the last node get no output, so the
		/// result can be shorter than the source.
		/// </summary>
		private void GenerateSynthesizeEditorSynthesizeSamples()
		{
			_synthesizeEditorSynthesizeSamples.Clear();
			if (_synthesizeEditorOriginalSamples != null)
			{
				// Abscissa均为包络横坐标在原包络的索引值，Ordinate均为包络纵坐标在原包络水平1/2处的值（范围为0～65536）
				for (int i = 0; i < _synthesizeEditorOriginalSamples.Count; i++)
				{
					int sampleAmplitude = 0;
					foreach (var node in _synthesizeEditorAmplitudeNodes)
					{
						if (node.Abscissa >= i)
						{
							// With nodes (0, 0) and (100, 32767), sample 50 gives (int)(16383.5 +
							// 0.5) = 16384, and a source value of 1000 becomes 16384 / 32767 ×
							// 1000 ≈ 500.02, stored as 500.
							double max = 0;
							// 合成点在两个节点之间
							if (node.Abscissa > i)
							{
								int index = _synthesizeEditorAmplitudeNodes.IndexOf(node);
								if ((index - 1) >= 0)
								{
									INode prevNode = _synthesizeEditorAmplitudeNodes[index - 1];
									max = (int)(prevNode.Ordinate + (i - prevNode.Abscissa) * (node.Ordinate - prevNode.Ordinate) / (node.Abscissa - prevNode.Abscissa) + 0.5);
								}
								else
								{
									// A first node lying past i has no predecessor, so samples
									// before it take its level unchanged.
									max = (int)node.Ordinate;
								}
							}
							// 合成点恰好等于节点
							else
							{
								max = (int)node.Ordinate;
							}
							// 计算包络点水平位置活动范围内某点的响度
							// max为包络纵坐标的值（范围为0～65536），32767为最大响度（不是32768）
							double amplitude = max / 32767 * _synthesizeEditorOriginalSamples[i];
							if (amplitude % 1 != 0)
							{
								if (amplitude >= 0)
								{
									sampleAmplitude = (int)(amplitude + 0.5);
								}
								else
								{
									sampleAmplitude = (int)(amplitude - 0.5);
								}
							}
							else
							{
								sampleAmplitude = (int)amplitude;
							}
							if (sampleAmplitude > 32767)
							{
								sampleAmplitude = 32767;
							}
							else if (sampleAmplitude < -32768)
							{
								sampleAmplitude = -32768;
							}
							_synthesizeEditorSynthesizeSamples.Add(sampleAmplitude);
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Redraws the synthesis editor's vertical ruler. It places major ticks with dB or
		/// percentage labels from the start value downward, adds minor ticks in percentage mode,
		/// then adds a unit caption. Both collections are cleared first, so an early return leaves
		/// them empty.
		/// </summary>
		private void GenerateSynthesizeEditorVRulerContent()
		{
			// 清除原垂直刻度
			_synthesizeEditorVRulerScaleLines.Clear();
			_synthesizeEditorVRulerScaleTextBlocks.Clear();

			// 如没有WAV文件则整个波形编辑器不可见
			if (_wavFile == null) { return; }

			// 如编辑框尺寸无效，则返回
			if (_synthesizeEditorVRulerSize.Width <= 0 || _synthesizeEditorVRulerSize.Height <= _synthesizeEditorVRulerProperties.TotalOffset) { return; }

			// With Ratio 1 the scale fills the usable height: 400 usable pixels over a 65536 span
			// at 8192 per scale gives 8 scales of 50 pixels.
			if (_synthesizeEditorVRulerProperties.Ratio == 1)
			{
				double length = _synthesizeEditorVRulerSize.Height - _synthesizeEditorVRulerProperties.TotalOffset;
				_synthesizeEditorVRulerProperties.PixelPerScale = length / ((_synthesizeEditorVRulerProperties.Maximum - _synthesizeEditorVRulerProperties.Minimum) / _synthesizeEditorVRulerProperties.ValuePerScale);
			}

			// 垂直刻度尺起始点坐标及长度
			double startPosY = (_synthesizeEditorVRulerSize.Height - _synthesizeEditorVRulerProperties.TotalOffset) / 2;
			// startPosY, half the usable height, is handed to the interval helpers below; major
			// ticks run from x 0 to MajorScaleLength.
			const double scaleStartPosX = 0;
			double scaleEndPosX = _synthesizeEditorVRulerProperties.MajorScaleLength;

			FormattedText formattedText = null;
			switch (_synthesizeEditorVRulerProperties.Unit)
			{
				case VerticalScaleUnit.dB:
				{
					// The label for the maximum value is measured, and its height feeds both the
					// spacing helper and the vertical centring of each label.
					double db1 = WavUtility.SampleValueToDb(_synthesizeEditorVRulerProperties.Maximum);
					formattedText = GetFormattedText(db1.ToString());
					double sample = 65536;
					// A start value that is not a multiple of ValuePerScale is rounded up to the
					// next multiple, so 30000 with 8192 per scale starts at 32768.
					if (_synthesizeEditorVRulerProperties.StartValue % _synthesizeEditorVRulerProperties.ValuePerScale != 0)
					{
						sample = ((int)(_synthesizeEditorVRulerProperties.StartValue / _synthesizeEditorVRulerProperties.ValuePerScale) + 1) * _synthesizeEditorVRulerProperties.ValuePerScale;
					}
					else
					{
						sample = (int)(_synthesizeEditorVRulerProperties.StartValue / _synthesizeEditorVRulerProperties.ValuePerScale) * _synthesizeEditorVRulerProperties.ValuePerScale;
					}
					double posY = SynthesizeEditorVRulerSampleValueToPosY(sample);
					
					// 垂直刻度标记之间的间隔大于等于垂直字体大小，且至少保留一个itemInterval的间隔
					DrawScaleProperties drawScale = GetVerticalDrawScale2(sample, startPosY, _synthesizeEditorVRulerProperties.PixelPerScale, _synthesizeEditorVRulerProperties.ValuePerScale, _synthesizeEditorVRulerProperties.Ratio, formattedText.Height);
					// 垂直刻度值问题
					if (drawScale == null || drawScale.IntervalLength <= 0)
					{
						return;
					}
					// Marks are placed downward until just past the bottom offset; marks less than
					// 3 pixels from the top are not drawn, but the value still steps on.
					while (posY <= (_synthesizeEditorVRulerSize.Height - _synthesizeEditorVRulerProperties.EndOffset + 1))
					{
						if (3 <= posY && posY <= _synthesizeEditorVRulerSize.Height - _synthesizeEditorVRulerProperties.EndOffset + 1)
						{
							var line = new Line();
							line.X1 = scaleStartPosX;
							line.Y1 = posY;
							line.X2 = scaleEndPosX;
							line.Y2 = posY;
							line.Stroke = Brushes.Black;
							line.StrokeThickness = 1;
							_synthesizeEditorVRulerScaleLines.Add(line);

							var textBlock = new TextBlock();
							string value = String.Empty;
							// Zero
							if (sample == 0)
							{
								value = "-∞";
							}
							else
							{
								// Zero shows as "-∞"; other values take the dB of their magnitude,
								// with fractions cut to one decimal by (int)(db*10 - 0.5)/10, so
								// -12.04 becomes -120.9, truncates to -120 and shows as -12.
								double db = WavUtility.SampleValueToDb(Math.Abs(sample));
								if (db % 1 != 0)
								{
									db = (int)(db * 10 - 0.5) / 10d;
								}
								value = db.ToString();
							}
							textBlock.Text = value;
							textBlock.Foreground = new SolidColorBrush(Colors.Black);
							_synthesizeEditorVRulerScaleTextBlocks.Add(textBlock);

							Canvas.SetLeft(textBlock, _synthesizeEditorVRulerProperties.MajorScaleLength + 1);
							Canvas.SetTop(textBlock, posY - formattedText.Height / 2 - 1);
						}
						posY += drawScale.IntervalLength;
						sample -= drawScale.IntervalValue;
					}
					break;
				}

				case VerticalScaleUnit.Percentage:
				{
					double pct1 = WavUtility.SampleValueToPercentage(_synthesizeEditorVRulerProperties.Maximum);
					formattedText = GetFormattedText(pct1.ToString());
					double sample = 32768;
					double pct2 = 0;

					if (_synthesizeEditorVRulerProperties.StartValue % _synthesizeEditorVRulerProperties.ValuePerScale != 0)
					{
						sample = ((int)(_synthesizeEditorVRulerProperties.StartValue / _synthesizeEditorVRulerProperties.ValuePerScale) + 1) * _synthesizeEditorVRulerProperties.ValuePerScale;
					}
					else
					{
						sample = (int)(_synthesizeEditorVRulerProperties.StartValue / _synthesizeEditorVRulerProperties.ValuePerScale) * _synthesizeEditorVRulerProperties.ValuePerScale;
					}

					// Percentage labels start from the start sample's percentage and count down by
					// the interval value, while pct3 gives the percentage size of one scale for
					// the helper.
					double posY = SynthesizeEditorVRulerSampleValueToPosY(sample);
					pct2 = SynthesizeEditorVRulerSampleValueToPercentage(sample);
					double pct3 = SynthesizeEditorVRulerSampleValueToPercentage(_synthesizeEditorVRulerProperties.ValuePerScale);
					// 垂直刻度标记之间的间隔大于等于垂直字体大小，且至少保留一个itemInterval的间隔
					DrawScaleProperties drawScale = GetVerticalDrawScale(pct2, startPosY, _synthesizeEditorVRulerProperties.PixelPerScale, pct3, _synthesizeEditorVRulerProperties.Ratio, _synthesizeEditorVRulerProperties.ZoomRatio, formattedText.Height);
					// 垂直刻度值问题
					if (drawScale == null || drawScale.IntervalLength <= 0)
					{
						return;
					}
					while (posY <= (_synthesizeEditorVRulerSize.Height - _synthesizeEditorVRulerProperties.EndOffset + 1))
					{
						if (3 <= posY && posY <= _synthesizeEditorVRulerSize.Height - _synthesizeEditorVRulerProperties.EndOffset + 1)
						{
							var line = new Line();
							line.X1 = scaleStartPosX;
							line.Y1 = posY;
							line.X2 = scaleEndPosX;
							line.Y2 = posY;
							line.Stroke = Brushes.Black;
							line.StrokeThickness = 1;
							_synthesizeEditorVRulerScaleLines.Add(line);

							// 垂直刻度标记的值
							var textBlock = new TextBlock();
							textBlock.Text = pct2.ToString();
							textBlock.Foreground = new SolidColorBrush(Colors.Black);
							_synthesizeEditorVRulerScaleTextBlocks.Add(textBlock);

							Canvas.SetLeft(textBlock, _synthesizeEditorVRulerProperties.MajorScaleLength + 1);
							Canvas.SetTop(textBlock, posY - formattedText.Height / 2 - 1);
						}
						// Each major interval is split into MinorScaleCount parts, and the
						// MinorScaleCount - 1 inner short ticks are drawn below the current mark
						// within the same vertical bounds.
						double unitPosY = drawScale.IntervalLength / drawScale.MinorScaleCount;
						for (int i = 1; i < drawScale.MinorScaleCount; i++)
						{
							double minorPosY = posY + i * unitPosY;
							if (3 <= minorPosY && minorPosY < _synthesizeEditorVRulerSize.Height - _synthesizeEditorVRulerProperties.EndOffset)
							{
								var line = new Line();
								line.Stroke = Brushes.Black;
								line.StrokeThickness = 1;
								line.X1 = scaleStartPosX;
								line.Y1 = minorPosY;
								line.X2 = scaleStartPosX + _synthesizeEditorVRulerProperties.MinorScaleLength;
								line.Y2 = minorPosY;
								_synthesizeEditorVRulerScaleLines.Add(line);
							}
						}

						posY += drawScale.IntervalLength;
						pct2 -= drawScale.IntervalValue;
					}
					break;
				}
			}

			// The unit caption sits at the top left, and the change notices then publish both
			// collections.
			var textBlockUnit = new TextBlock();
			switch (_synthesizeEditorVRulerProperties.Unit)
			{
				case VerticalScaleUnit.dB:
					textBlockUnit.Text = "(dB)";
					break;

				case VerticalScaleUnit.Percentage:
					textBlockUnit.Text = "(%)";
					break;
			}
			textBlockUnit.Foreground = new SolidColorBrush(Colors.Black);
			_synthesizeEditorVRulerScaleTextBlocks.Add(textBlockUnit);

			Canvas.SetLeft(textBlockUnit, 6);
			Canvas.SetTop(textBlockUnit, 0);

			RaisePropertyChanged("SynthesizeEditorVRulerScaleLines");
			RaisePropertyChanged("SynthesizeEditorVRulerScaleTextBlocks");
		}
	}
}
