/*
 * Turns the advanced insert marker settings into new markers. ExecuteAdvancedInsertMarker builds a
 * list of note-on events in stages. Track, measure and pitch ranges decide which events enter, and
 * then pitch, note and measure conditions drop some events and may add beat positions. Each
 * remaining event gets a marker: it is sent to _projectService, inserted in time order into
 * _midFile.MidiMarkers and recorded for one AddMidiMarkerUndo. The settings are kept in
 * _advancedInsertMarkerSettings and handed to the next dialog. The helpers build and parse marker
 * text of the form number-R-G-B-track.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Nyquest.Audio.Midi;
using Q_Midi.Model;
using Q_Midi.UndoRedo;
using Q_Midi.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using Nyquest.Undo;

namespace Q_Midi.ViewModel
{
	public partial class MidiMarkEditorViewModel:ViewModelBase
	{
		/// <summary>
		/// Returns without any change when there is no file or database, or when the dialog returns
		/// no settings.
		/// </summary>
		private void ExecuteAdvancedInsertMarker()
		{
			if (_midFile!=null)
			{
				if (_midFile.MidiDataBase!=null)
				{
					var settings = _dialogService.AdvancedInsertMarker(_icSeries,_advancedInsertMarkerSettings); 
					if (settings!=null)
					{
						

						// The first enabled range stage collects events from every track; later
						// stages only filter what the earlier ones kept, and a list left empty by
						// an enabled stage stays empty.
						List<NoteOnEventInfo> noteEvents = new List<NoteOnEventInfo>();
						if (settings.EnableTrackRange)
						{
							if (settings.TrackRangeType==RnageType.All)
							{
								foreach (var kvp in _midFile.MidiDataBase.NoteOnEventsByTrack)
								{
									noteEvents.AddRange(kvp.Value);
								}
							}
							else if(settings.TrackRangeType==RnageType.Custom)
							{
								//设置中某些轨道不存在
								foreach (var num in settings.TrackRangeNumbers)
								{
									if (_midFile.MidiDataBase.NoteOnEventsByTrack.ContainsKey(num))
									{
										noteEvents.AddRange(_midFile.MidiDataBase.NoteOnEventsByTrack[num]);
									}
								}
							}
							// Tracks are appended one after another, so the merged list is put
							// into a single order with CompareAbsoluteTime before the measure,
							// pitch and neighbour checks below use it.
							if (noteEvents.Count>0)
							{
								noteEvents.Sort(CompareAbsoluteTime);
							}
						}
						if (settings.EnableMeasureRange)
						{
							if (settings.MeasureRangeType==RnageType.All)
							{
								// With All, the list is filled only when no track stage ran;
								// otherwise the tracks already chosen stay as they are.
								if (noteEvents.Count<=0 && !settings.EnableTrackRange)
								{
									foreach (var kvp in _midFile.MidiDataBase.NoteOnEventsByTrack)
									{
										noteEvents.AddRange(kvp.Value);
									}
								}
							}
							else if(settings.MeasureRangeType==RnageType.Custom)
							{
								// A track stage that ran, even one that found nothing, makes this
								// a filter; matching events are gathered from every track only
								// when no track stage ran.
								if (noteEvents.Count>0 || settings.EnableTrackRange)
								{
									// Indexes are collected first and removed afterwards, because
									// removing items inside the foreach would break the
									// enumeration.
									List<int> indexes = new List<int>();
									foreach (var item in noteEvents)
									{
										// TickToLocation turns the note's tick into a measure
										// number, which is then checked against the chosen
										// measures.
										var loc = _midFile.MidiDataBase.TickToLocation(item.AbsoluteTime);
										if (!settings.MeasureRangeNumbers.Contains(loc.Measure))
										{
											int index = noteEvents.IndexOf(item);
											indexes.Add(index);
										}
									}
									if (indexes.Count>0)
									{
										// Removing from the highest index down keeps the lower
										// indexes valid. For example, removing index 1 and then
										// index 3 from five events would take out the wrong event,
										// while 3 and then 1 is right.
										indexes.Sort();
										indexes.Reverse();
										foreach (var index in indexes)
										{
											noteEvents.RemoveAt(index);
										}
									}
								}
								else
								{
									foreach (var kvp in _midFile.MidiDataBase.NoteOnEventsByTrack)
									{
										foreach (var item in kvp.Value)
										{
											var loc = _midFile.MidiDataBase.TickToLocation(item.AbsoluteTime);
											if (settings.MeasureRangeNumbers.Contains(loc.Measure))
											{
												noteEvents.Add(item);
											}
										}
									}
								}
							}
							if (noteEvents.Count > 0)
							{
								noteEvents.Sort(CompareAbsoluteTime);
							}
						}
						if (settings.EnablePitchRange)
						{
							if (settings.PitchRangeType==RnageType.All)
							{
								// As in the measure stage, All adds events only when this is the
								// first enabled range stage.
								if (noteEvents.Count<=0 && !settings.EnableTrackRange && !settings.EnableMeasureRange)
								{
									foreach (var kvp in _midFile.MidiDataBase.NoteOnEventsByTrack)
									{
										noteEvents.AddRange(kvp.Value);
									}
								}
							}
							else if(settings.PitchRangeType==RnageType.Custom)
							{
								// Custom keeps events whose NoteNumber is in PitchRangeNumbers,
								// filtering or gathering by the same rule as the measure stage.
								if (noteEvents.Count > 0 || settings.EnableTrackRange || settings.EnableMeasureRange)
								{
									List<int> indexes = new List<int>();
									foreach (var item in noteEvents)
									{
										if (!settings.PitchRangeNumbers.Contains(item.NoteNumber))
										{
											int index = noteEvents.IndexOf(item);
											indexes.Add(index);
										}
									}
									if (indexes.Count > 0)
									{
										indexes.Sort();
										indexes.Reverse();
										foreach (var index in indexes)
										{
											noteEvents.RemoveAt(index);
										}
									}
								}
								else
								{
									foreach (var kvp in _midFile.MidiDataBase.NoteOnEventsByTrack)
									{
										foreach (var item in kvp.Value)
										{
											if (settings.PitchRangeNumbers.Contains(item.NoteNumber))
											{
												noteEvents.Add(item);
											}
										}
									}
								}
							}
							if (noteEvents.Count > 0)
							{
								noteEvents.Sort(CompareAbsoluteTime);
							}
						}
						// Conditions only drop events from the list built above; when no range
						// stage is enabled and the list is empty, they remove nothing.
						if (settings.EnablePitchCondition)
						{
							List<int> indexes = new List<int>();
							if (settings.PitchCondition==EnumPitchCondition.Pitch)
							{
								// Removes each note whose pitch fails the comparison; for example,
								// IsLessThanOrEqualTo 60 drops 62 and keeps 60 and 55.
								if (settings.PitchCompare==MathematicalCompare.IsEqualTo)
								{
									foreach (var item in noteEvents)
									{
										if (item.NoteNumber!=settings.PitchConditionNumber)
										{
											indexes.Add(noteEvents.IndexOf(item));
										}
									}
								}
								else if(settings.PitchCompare == MathematicalCompare.IsLessThanOrEqualTo)
								{
									foreach (var item in noteEvents)
									{
										if (item.NoteNumber>settings.PitchConditionNumber)
										{
											indexes.Add(noteEvents.IndexOf(item));
										}
									}
								}
								else if (settings.PitchCompare == MathematicalCompare.IsMoreThanOrEqualTo)
								{
									foreach (var item in noteEvents)
									{
										if (item.NoteNumber < settings.PitchConditionNumber)
										{
											indexes.Add(noteEvents.IndexOf(item));
										}
									}
								}
							}
							else if(settings.PitchCondition == EnumPitchCondition.PitchInterval)
							{
								if (settings.PitchIntervalCompare==MathematicalCompare.IsEqualTo)
								{
									// Each neighbour pair whose step differs from PitchInterval
									// marks the earlier note, and the last pair also marks the
									// later note. For example, with notes 60, 62, 67 and interval
									// 2, the pair 60-62 passes; 62-67 fails and marks 62 and,
									// being the last pair, also 67, leaving only 60.
									for (int i = 1; i < noteEvents.Count; i++)
									{
										var cur = noteEvents[i];
										var pre = noteEvents[i-1];
										if (cur.NoteNumber-pre.NoteNumber!=settings.PitchInterval)
										{
											if (!indexes.Contains(i - 1))
											{
												indexes.Add(i-1);
											}
											
											if (i==noteEvents.Count-1)
											{
												indexes.Add(i);
											}
										}
									}
								}
								else if(settings.PitchInterval>0)
								{
									if (settings.PitchIntervalCompare==MathematicalCompare.IsLessThanOrEqualTo)
									{
										for (int i = 1; i < noteEvents.Count; i++)
										{
											var cur = noteEvents[i];
											var pre = noteEvents[i - 1];
											if (cur.NoteNumber - pre.NoteNumber > settings.PitchInterval)
											{
												if (!indexes.Contains(i - 1))
												{
													indexes.Add(i - 1);
												}

												if (i == noteEvents.Count - 1)
												{
													indexes.Add(i);
												}
											}
										}
									}
									else if (settings.PitchIntervalCompare == MathematicalCompare.IsMoreThanOrEqualTo)
									{
										for (int i = 1; i < noteEvents.Count; i++)
										{
											var cur = noteEvents[i];
											var pre = noteEvents[i - 1];
											if (cur.NoteNumber - pre.NoteNumber < settings.PitchInterval)
											{
												if (!indexes.Contains(i - 1))
												{
													indexes.Add(i - 1);
												}

												if (i == noteEvents.Count - 1)
												{
													indexes.Add(i);
												}
											}
										}
									}
								}
								else if (settings.PitchInterval < 0)
								{
									if (settings.PitchIntervalCompare == MathematicalCompare.IsLessThanOrEqualTo)
									{
										for (int i = 1; i < noteEvents.Count; i++)
										{
											var cur = noteEvents[i];
											var pre = noteEvents[i - 1];
											if (cur.NoteNumber - pre.NoteNumber < settings.PitchInterval)
											{
												if (!indexes.Contains(i - 1))
												{
													indexes.Add(i - 1);
												}

												if (i == noteEvents.Count - 1)
												{
													indexes.Add(i);
												}
											}
										}
									}
									else if (settings.PitchIntervalCompare == MathematicalCompare.IsMoreThanOrEqualTo)
									{
										for (int i = 1; i < noteEvents.Count; i++)
										{
											var cur = noteEvents[i];
											var pre = noteEvents[i - 1];
											if (cur.NoteNumber - pre.NoteNumber > settings.PitchInterval)
											{
												if (!indexes.Contains(i - 1))
												{
													indexes.Add(i - 1);
												}

												if (i == noteEvents.Count - 1)
												{
													indexes.Add(i);
												}
											}
										}
									}
								}
							}
							if (indexes.Count>0)
							{
								indexes.Sort();
								indexes.Reverse();
								foreach (var item in indexes)
								{
									noteEvents.RemoveAt(item);
								}
							}
						}
						if (settings.EnableNoteCondition)
						{
							List<int> indexes = new List<int>();
							if (settings.NoteCondition==NoteCondition.Duration)
							{
								if (settings.NoteCompare==MathematicalCompare.IsEqualTo)
								{
									foreach (var item in noteEvents)
									{
										// In beats, NoteDuration is scaled by the TickPerBeat of
										// the signature event that GetChangeSignatureEvent returns
										// for the note's time; for example, 0.5 beat at 480 ticks
										// per beat must match a NoteLength of 240.
										if (settings.NoteIntervalUnit==NoteIntervalUnit.Beat)
										{
											var csEvent = GetChangeSignatureEvent(item.AbsoluteTime);
											// The cast drops any fraction; for example, 0.33 beat
											// at 480 ticks per beat gives 158.
											long soundDuration = (long)(settings.NoteDuration * csEvent.TickPerBeat);
											if (item.NoteLength!= soundDuration)
											{
												indexes.Add(noteEvents.IndexOf(item));
											}
										}
										else if(settings.NoteIntervalUnit == NoteIntervalUnit.Tick)
										{
											if (item.NoteLength!=settings.NoteDuration)
											{
												indexes.Add(noteEvents.IndexOf(item));
											}
										}
									}
								}
								else if(settings.NoteCompare == MathematicalCompare.IsLessThanOrEqualTo)
								{
									foreach (var item in noteEvents)
									{
										if (settings.NoteIntervalUnit == NoteIntervalUnit.Beat)
										{
											var csEvent = GetChangeSignatureEvent(item.AbsoluteTime);
											long soundDuration = (long)(settings.NoteDuration * csEvent.TickPerBeat);
											if (item.NoteLength > soundDuration)
											{
												indexes.Add(noteEvents.IndexOf(item));
											}
										}
										else if (settings.NoteIntervalUnit == NoteIntervalUnit.Tick)
										{
											if (item.NoteLength > settings.NoteDuration)
											{
												indexes.Add(noteEvents.IndexOf(item));
											}
										}
									}
								}
								else if(settings.NoteCompare == MathematicalCompare.IsMoreThanOrEqualTo)
								{
									foreach (var item in noteEvents)
									{
										if (settings.NoteIntervalUnit == NoteIntervalUnit.Beat)
										{
											var csEvent = GetChangeSignatureEvent(item.AbsoluteTime);
											long soundDuration = (long)(settings.NoteDuration * csEvent.TickPerBeat);
											if (item.NoteLength < soundDuration)
											{
												indexes.Add(noteEvents.IndexOf(item));
											}
										}
										else if (settings.NoteIntervalUnit == NoteIntervalUnit.Tick)
										{
											if (item.NoteLength < settings.NoteDuration)
											{
												indexes.Add(noteEvents.IndexOf(item));
											}
										}
									}
								}
							}
							else if(settings.NoteCondition == NoteCondition.Interval)
							{
								if (settings.NoteIntervalCompare==MathematicalCompare.IsEqualTo)
								{
									// Interval compares each note's start with the previous note's
									// start and marks only the later note, so the first note is
									// never dropped here. For example, starts of 0, 480 and 720
									// with an interval of 480 ticks and IsEqualTo drop the note at
									// 720.
									for (int i = 1; i < noteEvents.Count; i++)
									{
										NoteOnEventInfo cur = noteEvents[i];
										NoteOnEventInfo pre = noteEvents[i-1];
										if (settings.NoteIntervalUnit == NoteIntervalUnit.Beat)
										{
											var csEvent = GetChangeSignatureEvent(cur.AbsoluteTime);
											if (cur.AbsoluteTime - pre.AbsoluteTime != settings.NoteInterval*csEvent.TickPerBeat)
											{
												indexes.Add(noteEvents.IndexOf(cur));
											}
										}
										else if (settings.NoteIntervalUnit == NoteIntervalUnit.Tick)
										{
											if ((cur.AbsoluteTime - pre.AbsoluteTime) != settings.NoteInterval)
											{
												indexes.Add(noteEvents.IndexOf(cur));
											}
										}
									}
								}
								else if(settings.NoteIntervalCompare == MathematicalCompare.IsLessThanOrEqualTo)
								{
									for (int i = 1; i < noteEvents.Count; i++)
									{
										NoteOnEventInfo cur = noteEvents[i];
										NoteOnEventInfo pre = noteEvents[i - 1];
										if (settings.NoteIntervalUnit == NoteIntervalUnit.Beat)
										{
											var csEvent = GetChangeSignatureEvent(cur.AbsoluteTime);
											if (cur.AbsoluteTime - pre.AbsoluteTime > settings.NoteInterval * csEvent.TickPerBeat)
											{
												indexes.Add(noteEvents.IndexOf(cur));
											}
										}
										else if (settings.NoteIntervalUnit == NoteIntervalUnit.Tick)
										{
											if ((cur.AbsoluteTime - pre.AbsoluteTime) > settings.NoteInterval)
											{
												indexes.Add(noteEvents.IndexOf(cur));
											}
										}
									}
								}
								else if (settings.NoteIntervalCompare == MathematicalCompare.IsMoreThanOrEqualTo)
								{
									for (int i = 1; i < noteEvents.Count; i++)
									{
										NoteOnEventInfo cur = noteEvents[i];
										NoteOnEventInfo pre = noteEvents[i - 1];
										if (settings.NoteIntervalUnit == NoteIntervalUnit.Beat)
										{
											var csEvent = GetChangeSignatureEvent(cur.AbsoluteTime);
											if (cur.AbsoluteTime - pre.AbsoluteTime < settings.NoteInterval * csEvent.TickPerBeat)
											{
												indexes.Add(noteEvents.IndexOf(cur));
											}
										}
										else if (settings.NoteIntervalUnit == NoteIntervalUnit.Tick)
										{
											if ((cur.AbsoluteTime - pre.AbsoluteTime) < settings.NoteInterval)
											{
												indexes.Add(noteEvents.IndexOf(cur));
											}
										}
									}
								}
							}
							if (indexes.Count>0)
							{
								indexes.Sort();
								indexes.Reverse();
								foreach (var item in indexes)
								{
									noteEvents.RemoveAt(item);
								}
							}
						}
						if (settings.EnableMeasureCondition)
						{
							List<int> indexes = new List<int>();
							// Serial keeps a note only if its 1-based position within its own
							// measure is listed; for example, SerialNoteNumbers 1 and 3 keep the
							// first and third notes of every measure.
							if (settings.MeasureCondition == MeasureCondition.Serial)
							{
								//按小节分组
								Dictionary<int, List<NoteOnEventInfo>> noteEventsByMeasure = new Dictionary<int, List<NoteOnEventInfo>>();
								foreach (var item in noteEvents)
								{
									var loc = _midFile.MidiDataBase.TickToLocation(item.AbsoluteTime);
									if (noteEventsByMeasure.ContainsKey(loc.Measure))
									{
										noteEventsByMeasure[loc.Measure].Add(item);
									}
									else
									{
										List<NoteOnEventInfo> eventList = new List<NoteOnEventInfo>();
										eventList.Add(item);
										noteEventsByMeasure.Add(loc.Measure, eventList);
									} 
								}
								foreach (var kvp in noteEventsByMeasure)
								{
									var list = kvp.Value;
									for (int i = 0; i < list.Count; i++)
									{
										//第一个音符索引值为0
										if (!settings.SerialNoteNumbers.Contains(i+1))
										{
											// IndexOf finds the note's position in the full list,
											// which the shared removal step below needs.
											indexes.Add(noteEvents.IndexOf(list[i]));
										}
									}
								}
							}
							else if(settings.MeasureCondition == MeasureCondition.Beat)
							{
								// Beat replaces the notes with placeholders at the chosen beat
								// positions. If a pitch or note condition ran, the notes those
								// conditions kept stay, and the placeholders are appended after
								// them.
								if (!settings.EnablePitchCondition&&!settings.EnableNoteCondition)
								{
									noteEvents.Clear();
								}
								var endLocation = _midFile.MidiDataBase.TickToLocation(_midFile.MidiDataBase.EndTick);
								List<MBT> beatLocations = new List<MBT>();
								// Creates one position for each SpecifyBeats entry in every
								// measure from 1 to the measure holding EndTick; for example,
								// beats 1 and 3 in a file ending in measure 4 give eight
								// positions.
								for (int j = 1; j <= endLocation.Measure; j++)
								{
									foreach (var mbt in settings.SpecifyBeats)
									{
										MBT beatLocation = new MBT() { Measure = j, Beat = mbt.Beat, Tick = mbt.Tick };
										beatLocations.Add(beatLocation);
									}
								}
								foreach (var item in beatLocations)
								{
									// Each placeholder carries only the tick from MbtToTick, and
									// the marker loop below reads nothing but its AbsoluteTime.
									NoteOnEventInfo temp = new NoteOnEventInfo(new NoteOnEvent(MidiUtility.MbtToTick(_midFile.MidiDataBase, item.Measure, (int)item.Beat, (int)item.Tick), 1, 24, 1, 1), 1);
									noteEvents.Add(temp);
								}
							}
							//条件筛选
							if (indexes.Count>0)
							{
								indexes.Sort();
								indexes.Reverse();
								foreach (var item in indexes)
								{
									noteEvents.RemoveAt(item);
								}
							}
						}
						//根据筛选后的事件生成标记
						int number = settings.MarkerNumber;
						// When MarkerColor is not in MarkerColors, the index is -1 and the chosen
						// colour is used as it is for the first marker.
						int colorIndex = settings.MarkerColors.IndexOf(settings.MarkerColor);
						string prefix = "M";
						if (settings.MarkerType==MarkerType.EnvelopeMarker)
						{
							prefix = "E";
						}
						else if (settings.MarkerType==MarkerType.InstrumentMarker)
						{
							prefix = "I";
						}
						List<MidMarker> backupMarkers = new List<MidMarker>();
						// Each text is the prefix plus the number. For example, MarkerNumber 5 for
						// envelope markers gives E5, E6 and so on with EnableMarkerNumberSwitch,
						// and E5 on every marker without it.
						foreach (var item in noteEvents)
						{
							MidMarker midiMarker = new MidMarker();
							midiMarker.AbsoluteTime = item.AbsoluteTime;
							midiMarker.Text = prefix + number.ToString();
							//递增
							if (settings.EnableMarkerNumberSwitch)
							{
								// Numbers wrap back to MarkerNumber once they pass the switch
								// maximum or the IC's limit; for example, a start of 1 and a
								// maximum of 3 give M1, M2, M3, M1.
								number++;
								//标记指定值自循环
								if (number>settings.MarkerNumberSwitchMaximum)
								{
									number = settings.MarkerNumber;
								}
								// NY8L limits each marker type separately; NY5Plus has one limit,
								// and every other series uses the music marker limit.
								if (_icSeries==IcSeries.NY8L)
								{
									//音符标记最大值情况
									if (settings.MarkerType==MarkerType.MusicMarker)
									{
										if (number>_midiMarkerNumberMax)
										{
											number = settings.MarkerNumber;
										}
									}
									//音量包络标记最大值情况
									else if (settings.MarkerType == MarkerType.EnvelopeMarker)
									{
										if (number>_ny8LEnvelopeMarkerNumberMax)
										{
											number = settings.MarkerNumber;
										}
									}
									//乐器标记最大值
									else if (settings.MarkerType == MarkerType.InstrumentMarker)
									{
										if (number>_ny8LInstrumentMarkerNumberMax)
										{
											number = settings.MarkerNumber;
										}
									}
								}
								else if(_icSeries==IcSeries.NY5Plus)
								{
									if (number>_ny5PlusMarkerNumberMax)
									{
										number = settings.MarkerNumber;
									}
								}
								else
								{
									if (number > _midiMarkerNumberMax)
									{
										number = settings.MarkerNumber;
									}
								}
							}
							midiMarker.Color = colorIndex < 0 ? settings.MarkerColor : settings.MarkerColors[colorIndex];
							// With EnableColorRandom, the colour advances through MarkerColors in
							// list order and wraps to the first after the last; otherwise every
							// marker gets the same colour.
							if (settings.EnableColorRandom)
							{
								colorIndex++;
								if (colorIndex>=settings.MarkerColors.Count)
								{
									colorIndex = 0;
								}
							}
							
							//赋值新属性
							midiMarker.MarkerType = settings.MarkerType;
							midiMarker.Track = settings.Track;

							// The text written to the file packs the number, colour and track
							// together; the Generate helpers read them back.
							string markerTextContent = CombineMarkerEventText(midiMarker.Text, midiMarker.Color, midiMarker.MarkerType, midiMarker.Track);
							


							//服务插入
							_projectService.InsertMarker(_midFile, markerTextContent, item.AbsoluteTime);
							//数据模型插入
							if (_midFile!=null)
							{
								bool insert = false;
								// Scanning from the end finds the last marker at or before the
								// event's time and inserts after it, so the list stays ordered and
								// ties go after existing markers. For example, with times 0, 480
								// and 960, a new marker at 480 is inserted at index 2.
								for (int i = _midFile.MidiMarkers.Count - 1; i >= 0; i--)
								{
									MidMarker source = _midFile.MidiMarkers[i];
									if (item.AbsoluteTime>=source.AbsoluteTime)
									{
										insert = true;
										_midFile.MidiMarkers.Insert(i + 1, midiMarker);
										break;
									}
								}
								if (!insert)
								{
									_midFile.MidiMarkers.Insert(0, midiMarker);
								}
								// Undo gets clones, kept apart from the objects placed in
								// MidiMarkers.
								var backup = midiMarker.Clone();
								backupMarkers.Add(backup);
							}

						}
						//重新生成标记
						GenerateMidiMarkers();
						// No undo step is recorded when no event produced a marker.
						if (backupMarkers.Count>0)
						{
							//撤销重做操作保存
							AddMidiMarkerUndo operation = new AddMidiMarkerUndo(this, backupMarkers);
							_undoManager.Push(operation);
							RefreshToolBarStatus();
						}
						
						// Stored even when nothing was inserted, so the next call passes these
						// choices to the dialog.
						_advancedInsertMarkerSettings = settings;
					}
				}
			}
		}

		/// <summary>
		/// 获取标记文本中的标记编号
		/// </summary>
		/// <param name="markerText"></param>
		private string GenerateMarkerNumber(string markerText)
		{
			//EX1-0-0-0-0
			string str2 = string.Empty;
			// Returns the part before the first dash in upper case; for example, e3-255-0-0-1
			// gives E3. Text without a dash is returned whole, and empty text gives an empty
			// string.
			if (markerText != string.Empty)
			{
				if (markerText.Contains("-"))
				{
					int i = markerText.IndexOf("-");
					str2 = markerText.Substring(0, i);
				}
				else
				{
					str2 = markerText;
				}
				str2 = str2.ToUpper();
			}
			return str2;
		}

		/// <summary>
		/// Reads the three numbers after the first dash as red, green and blue; for example,
		/// E3-255-128-0-1 gives (255, 128, 0). It needs three or four parts after a first dash that
		/// is not at the start of the text. Otherwise, or when a part is not a byte (such as 300),
		/// it returns LightGray.
		/// </summary>
		private Color GenerateMarkerColor(string markerText)
		{
			Color color = Colors.LightGray;
			//EX1-0-0-0-0
			if (markerText != string.Empty && markerText.Contains("-"))
			{
				int i = markerText.IndexOf("-");

				//0-0-0-0
				if (i > 0)
				{
					string str3 = markerText.Substring(i);
					char[] separator = new char[] { '-' };
					//0 0 0 0
					string[] strArray = str3.Split(separator, StringSplitOptions.RemoveEmptyEntries);
					if (strArray.Length == 3|| strArray.Length == 4)
					{
						try
						{
							byte red = Convert.ToByte(strArray[0]);
							byte green = Convert.ToByte(strArray[1]);
							byte blue = Convert.ToByte(strArray[2]);
							color = Color.FromRgb(red, green, blue);
						}
						catch (Exception exception)
						{
							string message = exception.Message;
						}
					}
				}
			}
			return color;
		}

		private MarkerType GenerateMarkerType(string markerText)
		{
			MarkerType markerType = MarkerType.MusicMarker;
			if (markerText!=string.Empty)
			{
				var strs = markerText.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
				if (strs.Length>0)
				{
					var mtText = strs[0];
					if (mtText.ToUpper().StartsWith("E"))
					{
						markerType = MarkerType.EnvelopeMarker;
					}
					else if (mtText.ToUpper().StartsWith("I"))
					{
						markerType = MarkerType.InstrumentMarker;
					}
				}
			}
			return markerType;
		}

		/// <summary>
		/// Only a five-part text carries a track, stored zero-based, so E3-255-0-0-1 gives track 2.
		/// Any other text, including one whose last part cannot be read, gives 1.
		/// </summary>
		private int GenerateMarkerTrack(string markerText)
		{
			int track = 1;
			if (markerText!=string.Empty)
			{
				var strs = markerText.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
				if (strs.Length==5)
				{
					if (Int32.TryParse(strs[strs.Length-1],out track))
					{
						track = track + 1;
					}
					else
					{
						track = 1;
					}
				}
			}
			return track;
		}

		/// <summary>
		/// 比较两个标记的绝对时间
		/// </summary>
		private static int CompareMidiMarkerAbsoluteTime(MidMarker marker1, MidMarker marker2)
		{
			// Returns -1, 0 or 1 by AbsoluteTime; a null on either side counts as equal, and so do
			// equal times.
			int flag = 0;
			if (marker1 == null)
			{
				return flag;
			}
			else if (marker2 == null)
			{
				return flag;
			}
			if (marker1.AbsoluteTime != marker2.AbsoluteTime)
			{
				if (marker1.AbsoluteTime < marker2.AbsoluteTime)
				{
					flag = -1;
				}
				else
				{
					flag = 1;
				}
			}
			return flag;
		}
		/// <summary>
		/// 获取一个无效的标记绝对时间
		/// </summary>
		/// <param name="tick"></param>
		private long GetInvalidMarkAbsoluteTime(long tick)
		{
			// Moves a tick out of the gap around a marker. If the tick's time lies within
			// _markerMinimumInterval before a marker, it steps back one tick at a time until the
			// gap exceeds the interval; if the time lies within that interval after a marker, it
			// steps forward. The loop stops at the first marker found in range, and a time exactly
			// on a marker is returned unchanged.
			long returnValue = tick;
			if (_midFile != null)
			{
				if (_midFile.MidiDataBase != null)
				{
					double time = _midFile.MidiDataBase.CalculateTickToTime(tick);
					//遍历标记集合，若该时间与某个标记的距离小于最小间隔，则移动tick直到距离大于最小间隔，返回移动后的tick值
					foreach (TextEvent textEvent in _midFile.MidiDataBase.MarkerEvents)
					{
						double markerTime = _midFile.MidiDataBase.CalculateTickToTime(textEvent.AbsoluteTime);
						// For example, with a marker at time 10.0 and an interval of 0.5, a tick
						// at 9.8 moves back until its time is below 9.5, and one at 10.2 moves
						// forward past 10.5.
						if (markerTime - _markerMinimumInterval < time && time < markerTime)
						{
							//修改后之前的时间就无效了
							bool hasFound = false;
							long temp = tick;
							while (!hasFound)
							{
								temp--;
								double tickTime = _midFile.MidiDataBase.CalculateTickToTime(temp);
								if (markerTime - tickTime > _markerMinimumInterval)
								{
									hasFound = true;
								}

							}
							returnValue = temp;
							break;
						}
						else if (markerTime < time && time < markerTime + _markerMinimumInterval)
						{
							//修改后之前的时间就无效了
							bool hasFound = false;
							long temp = tick;
							while (!hasFound)
							{
								temp++;
								double tickTime = _midFile.MidiDataBase.CalculateTickToTime(temp);
								if (tickTime - markerTime > _markerMinimumInterval)
								{
									hasFound = true;
								}

							}
							returnValue = temp;
							break;
						}
					}
				}
			}
			return returnValue;
		}

		/// <summary>
		/// Builds number-R-G-B-track; for example, M3 in red gives M3-255-0-0-0. Envelope and
		/// instrument markers store the track zero-based, so E3 on track 2 gives E3-255-0-0-1,
		/// while music markers always end in 0.
		/// </summary>
		private string CombineMarkerEventText(string markerNumber, Color color, MarkerType type, int track)
		{
			string combination = markerNumber + "-" + color.R.ToString() + "-" + color.G.ToString() + "-" + color.B.ToString();
			if (type==MarkerType.EnvelopeMarker||type==MarkerType.InstrumentMarker)
			{
				combination = combination + "-" + (track - 1).ToString();
			}
			else
			{
				combination = combination + "-0";
			}
			
			return combination;
		}
	}
}
