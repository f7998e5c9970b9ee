/*
 * Handles mouse input for a piano-style pitch editor. Pressing on a Base, Min or Max marker (or
 * its label) picks a pitch section and a drag mode. Moving the mouse previews the new pitch by
 * moving markers and reshaping that section's range polygon, and releasing writes the result into
 * the PitchSection. State shared between the three calls lives in fields: _dragPitchInfo holds the
 * mode, _selectedPitchSection the section, _selectedPitch the pitch under the cursor at press
 * time, and _tartgetPitch the pending value, where -1 means nothing to commit. Limits depend on
 * the IC series and, for NY5Plus Lite projects, on ToneSubpatchMaximum, and a few commands add,
 * remove or auto-range subpatches through the project service.
 */
using System;
using System.Xml.Linq;
using System.Linq;
using System.Globalization;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Controls;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Q_Midi.Model;
using Q_Midi.Service;
using Q_Midi.Converters;
using Q_Midi.Utility;
using NAudio.Midi;
using NAudio.Wave;


namespace Q_Midi.ViewModel
{
	public partial class PianoPitchEditorViewModel : ViewModelBase
    {
        #region Methods
		/// <summary>
		/// Commits a drag of a range polygon rather than of an info marker. Min and Max drags write
		/// _tartgetPitch into the matching bound and, when the new value crosses the other bound,
		/// move that bound too so MinPitch never ends above MaxPitch. For example, a section 50–60
		/// with Max dragged to 45 becomes 45–45. A Full drag reorders the instrument's sections
		/// instead of changing pitches.
		/// </summary>
		private void ExecutePitchRangeMouseUp(MouseButtonEventArgs e)
		{
            // A _tartgetPitch of -1 means no pitch was chosen during the drag, so a press and
            // release without movement changes no bound.
            if (this._selectedPitchSection != null && this._tartgetPitch != -1)
            {
                if (this._dragPitchRangeStatus == DragPitchRange.Max)
                {
                    // The opposite bound is moved before the dragged one is written, so the
                    // section is never left holding Min above Max.
                    if (this._tartgetPitch < this._selectedPitchSection.MinPitch)
                    {
                        this._selectedPitchSection.MinPitch = this._tartgetPitch;
                    }
                    this._selectedPitchSection.MaxPitch = this._tartgetPitch;
                }
                else if (this._dragPitchRangeStatus == DragPitchRange.Min)
                {
                    // This mirrors the Max branch: raising Min past MaxPitch lifts MaxPitch to the
                    // same value first.
                    if (this._tartgetPitch > this._selectedPitchSection.MaxPitch)
                    {
                        this._selectedPitchSection.MaxPitch = this._tartgetPitch;
                    }
                    this._selectedPitchSection.MinPitch = this._tartgetPitch;
                }

                // The pending value is reset so a later release without a new drag cannot reapply
                // it.
                this._tartgetPitch = -1;
            }
            
            // This check does not depend on _tartgetPitch, so a Full drag reorders sections even
            // when no pitch was chosen.
            if (this._dragPitchRangeStatus == DragPitchRange.Full)
            {
                // During a full drag the polygon list can hold exactly one more entry than the
                // instrument has sections. That surplus last entry is dropped first, so polygon
                // indices line up with section indices again before they are compared.
                if (this._pitchRangePolygons2.Count - this._instrument.PitchSections.Count == 1)
                {
                    this._pitchRangePolygons2.RemoveAt(this._pitchRangePolygons2.Count - 1);
                }

                // The first background line whose stroke is not LightGray marks the drop slot. Its
                // index and the selected polygon's index are handed to the project service to swap
                // those two sections. If every line is LightGray, the order stays as it is.
                foreach (var polygon in this._pitchRangeBackgroundLines)
                {
                    if (polygon.Stroke != Brushes.LightGray)
                    {
                        var backgroundLineIndex = this._pitchRangeBackgroundLines.IndexOf(polygon);
                        var polygonIndex = this._pitchRangePolygons2.IndexOf(this._selectedPitchRangePolygon);
                        this._projectService.ExchangePitchSectionIndex(this._instrument, polygonIndex, backgroundLineIndex);
                        break;
                    }
                }
            }

            // The drag fields are cleared before the polygons, key states and drag text are
            // rebuilt.
            this._selectedPitch = 0;
            this._dragPitchRangeStatus = DragPitchRange.None;
            this._dragPitchInfo = DragPitchInfo.None;

            this.GeneratePitchRangePolygons2();
			this.RefreshPianoKeyStatus();
            this.ClearDragPitchRangeString();
            
            // The cursor reset and capture release happen only when the event source is an
            // ItemsControl, the same element type the press handler captures.
            var element = e.Source as ItemsControl;
            if (element != null)
            {
                element.Cursor = Cursors.Arrow;
                element.ReleaseMouseCapture();
            }
		}

		/// <summary>
		/// Starts a marker drag on a left press. It hit-tests the marker polygons, then the labels,
		/// to pick a drag mode and the pitch at the marker's centre. It then selects the section
		/// that pitch belongs to and captures the mouse. Holding Ctrl on Base selects a Full drag,
		/// which moves base, min and max together.
		/// </summary>
		private void ExecutePitchInfoMouseDown(MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
			{
				var element			= e.Source as ItemsControl;
				var mousePosition	= e.GetPosition(element);
				
				// This is the pitch under the cursor at press time; a Full drag measures its shift
				// from it. For example, a press at 62 followed by a move to 66 gives a shift of 4.
				this._selectedPitch = this.PosXToPitchNumber(mousePosition.X);
				this._dragPitchInfo = DragPitchInfo.None;
				
				int tempSelectedPitch = 24;

				// The scan runs from the end, so the last-added marker wins where markers overlap.
				// The hit box reaches 7 units left of the polygon's left edge but not past its
				// right edge.
				for (var i = this._pitchInfoPolygons.Count - 1; i >= 0; i--)
				{
					var polygon = this._pitchInfoPolygons[i];
					
					double posX = Canvas.GetLeft(polygon);
					double posY = Canvas.GetTop(polygon);
					
					if (((posX - 7 <= mousePosition.X) && (mousePosition.X <= posX + polygon.ActualWidth)) && (posY <= mousePosition.Y && mousePosition.Y <= posY + polygon.ActualHeight))
					{
						string	polygonTag = polygon.Tag.ToString();
						
						if (polygonTag == "Base")
						{
							if (this.IsCtrlKeyDown())
							{
								this._dragPitchInfo = DragPitchInfo.Full;
							}
							else
							{
								this._dragPitchInfo = DragPitchInfo.BasePitch;
							}
						}
						else if (polygonTag == "Max")
						{
							this._dragPitchInfo = DragPitchInfo.MaxPitch;
						}
						else if (polygonTag == "Min")
						{
							this._dragPitchInfo = DragPitchInfo.MinPitch;
						}
						
						// The pitch comes from the marker's horizontal centre, not from the
						// cursor, so a press near a marker's edge still resolves to the pitch the
						// marker stands on.
						tempSelectedPitch = this.PosXToPitchNumber(posX + polygon.ActualWidth / 2);
						
						break;
					}
				}

				// Labels are tried only when no polygon set a mode. Their hit box is the size of
				// the text measured by GetFormattedText.
				if (this._dragPitchInfo == DragPitchInfo.None)
				{
					for (var i = this._pitchInfoTextBlocks.Count - 1; i >= 0; i--)
					{
						var textBlock = this._pitchInfoTextBlocks[i];
						
						double posX = Canvas.GetLeft(textBlock);
						double posY = Canvas.GetTop(textBlock);
						
						var formattedText = this.GetFormattedText(textBlock.Text, textBlock.FontSize);
						
						if (posY <= mousePosition.Y && mousePosition.Y <= posY + formattedText.Height && posX <= mousePosition.X && mousePosition.X <= posX + formattedText.Width)
						{
							if (textBlock.Text == "Base")
							{
								if (this.IsCtrlKeyDown())
								{
									this._dragPitchInfo = DragPitchInfo.Full;
								}
								else
								{
									this._dragPitchInfo = DragPitchInfo.BasePitch;
								}
							}
							else if (textBlock.Text == "Max")
							{
								this._dragPitchInfo = DragPitchInfo.MaxPitch;
							}
							else if (textBlock.Text == "Min")
							{
								this._dragPitchInfo = DragPitchInfo.MinPitch;
							}

							tempSelectedPitch = this.PosXToPitchNumber(posX + textBlock.ActualWidth / 2);

							break;
						}
					}
				}

				// In NY5Plus Lite projects with ToneSubpatchMaximum 4, only the base pitch may be
				// dragged. Any other mode is cancelled here, because in that setup min and max are
				// derived from the base on release.
				var demoSetting = this._projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;
				if (demoSetting != null && demoSetting.Type == ProjectType.Lite && demoSetting.ToneSubpatchMaximum == 4 && this._dragPitchInfo != DragPitchInfo.BasePitch)
				{
					this._dragPitchInfo = DragPitchInfo.None;
				}

				if (this._dragPitchInfo != DragPitchInfo.None)
				{
					if (this._instrument != null)
					{
						// A section that is already selected is kept. Otherwise the first section
						// whose range contains the marker's pitch is chosen, and its current base
						// becomes the pending value.
						if (this._selectedPitchSection == null)
						{
							foreach (var pitchSection in this._instrument.PitchSections)
							{
								if (pitchSection.MinPitch <= tempSelectedPitch && tempSelectedPitch <= pitchSection.MaxPitch)
								{
									this._selectedPitchSection = pitchSection;
									this._tartgetPitch = pitchSection.BasePitch;
									break;
								}
							}
						}
						
						if (this._selectedPitchSection != null)
						{
							// Redraws the editor content for the newly selected section.
							this.GeneratePianoPitchEditorContent();

							
						}
					}
					else if (this._pitchSection != null)
                    {
						// Without an instrument only the single _pitchSection can be edited. It is
						// selected when the marker's pitch equals its base or lies inside its
						// range, and its base then becomes the pending value.
						if (tempSelectedPitch == this._pitchSection.BasePitch)
						{
							this._selectedPitchSection = this._pitchSection;
						}
						
						if (this._pitchSection.MinPitch <= tempSelectedPitch && tempSelectedPitch <= this._pitchSection.MaxPitch)
						{
							this._selectedPitchSection = this._pitchSection;
						}
						
						if (this._selectedPitchSection != null)
						{
							this._tartgetPitch = this._selectedPitchSection.BasePitch;
							this.GeneratePianoPitchEditorContent();
						}

                        
					}
				}
				
				// Capture keeps move and release events coming to this element while the pointer
				// is outside it. It is taken only when a section ended up selected.
				if (this._selectedPitchSection != null)
				{
					element.CaptureMouse();
				}
			}
			
			// The event is marked handled for every button, not only for left presses.
			e.Handled = true;
		}

        /// <summary>
        /// Measures a label's text in the label's own font, family, style, weight and stretch. One
        /// unit is added to the width, which SetPitchInfoPosX uses when centring labels.
        /// </summary>
        private Size MeasureTextBlock(TextBlock textBlock)
        {
            var formattedText = new FormattedText(textBlock.Text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch), textBlock.FontSize, Brushes.Black);
            return new Size(formattedText.Width + 1, formattedText.Height);
        }

        /// <summary>
        /// Moves the first marker polygon whose Tag text equals text so its left edge sits at posX.
        /// It then moves the first label with that text so the label is centred on posX. For
        /// example, text 29 units wide measures 30, so the label's left edge goes to posX - 15 + 1
        /// = posX - 14.
        /// </summary>
        private void SetPitchInfoPosX(string text, double posX)
        {
            foreach (var polygon in this._pitchInfoPolygons)
            {
                if (polygon.Tag.ToString() == text)
                {
                    Canvas.SetLeft(polygon, posX);
                    break;
                }
            }

            foreach (var textBlock in this._pitchInfoTextBlocks)
            {
                if (textBlock.Text == text)
                {
                    var size = this.MeasureTextBlock(textBlock);
                    Canvas.SetLeft(textBlock, posX - size.Width/2 + 1);
                    break;
                }
            }
        }

		/// <summary>
		/// While the left button is held, previews the active drag. It converts cursor X to a
		/// pitch, snaps and clamps it, moves the markers and reshapes the selected section's
		/// polygon. The PitchSection itself is not changed until release. With every button
		/// released, it only switches to a hand cursor over markers.
		/// </summary>
		private void ExecutePitchInfoMouseMove(System.Windows.Input.MouseEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				var element			= e.Source as ItemsControl;
				var mousePosition	= e.GetPosition(element);
				
				
				int tempSelectedPitch = this.PosXToPitchNumber(mousePosition.X);
				
				// These are the default limits; they are narrowed for NX1 and for NY5Plus Lite
				// projects. Every case below clamps its pitches to them.
				var minPitch = PitchUtility.SupportedMinPitchNumber;
				var maxPitch = PitchUtility.SupportedMaxPitchNumber;
				if (this._icSeries == IcSeries.NX1)
				{
					minPitch = PitchUtility.Nx1SupportedMinPitchNumber;
					maxPitch = PitchUtility.Nx1SupportedMaxPitchNumber;
				}
				else if (this._icSeries == IcSeries.NY5Plus)
				{
					var demoSetting = this._projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;
					if (demoSetting.Type == ProjectType.Lite)
					{
						minPitch = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
						maxPitch = PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
					}
				}
				
				if (this._selectedPitchSection != null)
				{
					switch(this._dragPitchInfo)
					{
					case DragPitchInfo.BasePitch:
                        // In NY5Plus Lite projects the base pitch snaps to allowed values before
                        // it is clamped.
                        if (this._icSeries == IcSeries.NY5Plus)
                        {
                            var demoSetting = this._projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;
                            if (demoSetting.Type == ProjectType.Lite)
                            {
                                if (demoSetting.ToneSubpatchMaximum == 2)
                                {
                                    // With two subpatches the base snaps to the nearest multiple
                                    // of 12, and ties go up. For example, 29 gives 24 because 5 <
                                    // 7, while 30 gives 36 because 6 is not less than 6.
                                    var currentPitch = tempSelectedPitch/12*12;
                                    var nextPitch = currentPitch + 12;
                                    if (tempSelectedPitch - currentPitch < nextPitch - tempSelectedPitch)
                                    {
                                        tempSelectedPitch = currentPitch;
                                    }
                                    else
                                    {
                                        tempSelectedPitch = nextPitch;
                                    }
                                }
                                else
                                {
                                    // Other subpatch counts snap to the list from
                                    // GetNy5PlusToneBasePitch. A pitch beyond either end takes
                                    // that end; inside the list it takes the nearer neighbour, and
                                    // ties go down, unlike the two-subpatch rule.
                                    var pitchList = PitchUtility.GetNy5PlusToneBasePitch(demoSetting.ToneSubpatchMaximum);
                                    if (tempSelectedPitch <= pitchList[0])
                                    {
                                        tempSelectedPitch = pitchList[0];
                                    }
                                    else if (tempSelectedPitch >= pitchList[pitchList.Count - 1])
                                    {
                                        tempSelectedPitch = pitchList[pitchList.Count - 1];
                                    }
                                    else
                                    {
                                        for (var i = 0; i < pitchList.Count - 1; i++)
                                        {
                                            var previousPitch = pitchList[i];
                                            var nextPitch = pitchList[i + 1];
                                            if (previousPitch <= tempSelectedPitch && tempSelectedPitch <= nextPitch)
                                            {
                                                if (tempSelectedPitch - previousPitch <= nextPitch - tempSelectedPitch)
                                                {
                                                    tempSelectedPitch = previousPitch;
                                                }
                                                else
                                                {
                                                    tempSelectedPitch = nextPitch;
                                                }

                                                break;
                                            }
                                        }
                                    }

                                    // Here min and max follow from the snapped base. The preview
                                    // polygon and the Min and Max markers are therefore updated
                                    // along with Base, on every move, before the unchanged-pitch
                                    // check below.
                                    var tempMaxPitch = PitchUtility.GetNy5PlusToneMaxPitchByBasePitch(demoSetting.ToneSubpatchMaximum, tempSelectedPitch);
                                    var tempMinPitch = PitchUtility.GetNy5PlusToneMinPitchByBasePitch(demoSetting.ToneSubpatchMaximum, tempSelectedPitch);

                                    Polygon newPolygon = null;
                                    int index = -1;
                                    // The selected section's polygon is found by reference through
                                    // its Tag.
                                    foreach (Polygon polygon in this._pitchRangePolygons2)
                                    {
                                        var pitchSection = polygon.Tag as PitchSection;
                                        if (pitchSection != null && (object) pitchSection == (object) this._selectedPitchSection)
                                        {
                                            index = this._pitchRangePolygons2.IndexOf(polygon);

                                            Brush fillBrush = Brushes.LightGreen;
                                            Brush strokeBrush = Brushes.Green;

                                            var projectService = this._projectService;
                                            var demoSettingX = projectService.GetCurrentDemoSetting();
                                            // The starting brushes are always replaced, because an
                                            // out argument must be assigned by the callee. Max is
                                            // passed before min.
                                            GetPitchRangePolygonBrush(tempMaxPitch, tempMinPitch, tempSelectedPitch,
                                                this._selectedPitchSection.SourceFile.SampleRate,
                                                this._selectedPitchSection.Mode,
                                                this._selectedPitchSection.LoopRange, demoSettingX, out fillBrush,
                                                out strokeBrush);

                                            var fileName = System.IO.Path.GetFileName(this._selectedPitchSection.SourceFile.FilePath);
                                            newPolygon = this.GeneratePitchRangePolygon(tempMinPitch, tempMaxPitch,
                                                fileName, fillBrush, strokeBrush);

                                            break;
                                        }
                                    }

                                    // A fresh polygon is built, but only its points, brushes and
                                    // size are copied into the existing one, so the object held in
                                    // _pitchRangePolygons2 stays the same instance.
                                    if (newPolygon != null && index != -1)
                                    {
                                        Polygon polygon = this._pitchRangePolygons2[index];
                                        polygon.Points = newPolygon.Points;
                                        polygon.Fill = newPolygon.Fill;
                                        polygon.Stroke = newPolygon.Stroke;
                                        polygon.Height = newPolygon.Height;
                                        polygon.Width = newPolygon.Width;
                                        var posX2 = this.PitchNumberToPosX(tempMinPitch, PianoKeyPosition.Left);
                                        Canvas.SetLeft(polygon, posX2);
                                    }



                                    this._selectedPitch = tempSelectedPitch;
                                    var minPosX = this.PitchNumberToPosX(tempMinPitch, PianoKeyPosition.Center);
                                    var maxPosX = this.PitchNumberToPosX(tempMaxPitch, PianoKeyPosition.Center);
                                    this.SetPitchInfoPosX("Min", minPosX);
                                    this.SetPitchInfoPosX("Max", maxPosX);
                                }
                            }
                        }

						// Clamping runs after snapping, so a snapped value outside the limits is
						// still pulled back in.
						if (tempSelectedPitch < minPitch)
						{
							tempSelectedPitch = minPitch;
						}
						
						if (tempSelectedPitch > maxPitch)
						{
							tempSelectedPitch = maxPitch;
						}
						
						// An unchanged pitch ends the call early, which skips the marker move and
						// RefreshPianoKeyStatus.
						if (this._tartgetPitch == tempSelectedPitch)
						{
							return;
						}
						
						this._tartgetPitch = tempSelectedPitch;
							
						var posX = this.PitchNumberToPosX(tempSelectedPitch, PianoKeyPosition.Center);
						this.SetPitchInfoPosX("Base", posX);
					break;
					
					// Max drag: pulling below the section's MinPitch drags the Min marker along,
					// and the preview uses the lowered min to match what release commits. For
					// example, section 50–60 with the cursor at 45 previews 45–45.
					case DragPitchInfo.MaxPitch:
					{
						if (tempSelectedPitch < minPitch)
						{
							tempSelectedPitch = minPitch;
						}

						if (tempSelectedPitch > maxPitch)
						{
							tempSelectedPitch = maxPitch;
						}
						
						if (this._tartgetPitch == tempSelectedPitch)
						{
							return;
						}

						this._tartgetPitch = tempSelectedPitch;
						
						var posX2 = this.PitchNumberToPosX(tempSelectedPitch, PianoKeyPosition.Center);
						
						this.SetPitchInfoPosX("Max", posX2);
						if (tempSelectedPitch < this._selectedPitchSection.MinPitch)
						{
							this.SetPitchInfoPosX("Min", posX2);
						}
						
						Polygon newPolygon2 = null;
						int index2 = -1;

						int minPitch2 = this._selectedPitchSection.MinPitch;
						int maxPitch2 = this._selectedPitchSection.MaxPitch;
						foreach (Polygon polygon in this._pitchRangePolygons2)
						{
							var pitchSection = polygon.Tag as PitchSection;
							if (pitchSection != null && (object)pitchSection == (object)this._selectedPitchSection)
							{
								index2 = this._pitchRangePolygons2.IndexOf(polygon);
								maxPitch2 = tempSelectedPitch;
								minPitch2 = this._selectedPitchSection.MinPitch;
								if (tempSelectedPitch < this._selectedPitchSection.MinPitch)
								{
									minPitch2 = tempSelectedPitch;
								}

								Brush fillBrush = Brushes.LightGreen;
                            	Brush strokeBrush = Brushes.Green;
                            
								var projectService = this._projectService;
								var demoSetting = projectService.GetCurrentDemoSetting();
								GetPitchRangePolygonBrush(maxPitch2, minPitch2, this._selectedPitchSection.BasePitch, this._selectedPitchSection.SourceFile.SampleRate, this._selectedPitchSection.Mode, this._selectedPitchSection.LoopRange, demoSetting, out fillBrush, out strokeBrush);
                            
								var fileName        = System.IO.Path.GetFileName(this._selectedPitchSection.SourceFile.FilePath);
								newPolygon2 = this.GeneratePitchRangePolygon(minPitch2, maxPitch2, fileName, fillBrush, strokeBrush);
							
								break;
							}
						}
						if (newPolygon2 != null && index2 != -1)
						{
							Polygon polygon = this._pitchRangePolygons2[index2];
							polygon.Points = newPolygon2.Points;
							polygon.Fill = newPolygon2.Fill;
							polygon.Stroke = newPolygon2.Stroke;
							polygon.Height = newPolygon2.Height;
							polygon.Width = newPolygon2.Width;
							var posX3 = this.PitchNumberToPosX(minPitch2, PianoKeyPosition.Left);
							Canvas.SetLeft(polygon, posX3);
						}
						
						// Records that a Max range drag is under way; the release handlers reset
						// this field.
						this._dragPitchRangeStatus = DragPitchRange.Max;
					break;
					}
					
					// Mirrors the Max drag: pushing above MaxPitch drags the Max marker along and
					// raises the previewed max.
					case DragPitchInfo.MinPitch:
					{
						if (tempSelectedPitch < minPitch)
						{
							tempSelectedPitch = minPitch;
						}

						if (tempSelectedPitch > maxPitch)
						{
							tempSelectedPitch = maxPitch;
						}
						
						if (this._tartgetPitch == tempSelectedPitch)
						{
							return;
						}

						this._tartgetPitch = tempSelectedPitch;
						
						var posX3 = this.PitchNumberToPosX(tempSelectedPitch, PianoKeyPosition.Center);
						
						this.SetPitchInfoPosX("Min", posX3);
						if (this._tartgetPitch > this._selectedPitchSection.MaxPitch)
						{
							this.SetPitchInfoPosX("Max", posX3);
						}


						Polygon newPolygon3 = null;
						int index3 = -1;

						int minPitch3 = this._selectedPitchSection.MinPitch;
						int maxPitch3 = this._selectedPitchSection.MaxPitch;
						foreach (Polygon polygon in this._pitchRangePolygons2)
						{
							var pitchSection = polygon.Tag as PitchSection;
							if (pitchSection != null && (object)pitchSection == (object)this._selectedPitchSection)
							{
								index3 = this._pitchRangePolygons2.IndexOf(polygon);
								minPitch3 = tempSelectedPitch;
								maxPitch3 = this._selectedPitchSection.MaxPitch;
								if (tempSelectedPitch > this._selectedPitchSection.MaxPitch)
								{
									maxPitch3 = tempSelectedPitch;
								}

								Brush fillBrush = Brushes.LightGreen;
                            	Brush strokeBrush = Brushes.Green;
                            
								var projectService = this._projectService;
								var demoSetting = projectService.GetCurrentDemoSetting();
								GetPitchRangePolygonBrush(maxPitch3, minPitch3, this._selectedPitchSection.BasePitch, this._selectedPitchSection.SourceFile.SampleRate, this._selectedPitchSection.Mode, this._selectedPitchSection.LoopRange, demoSetting, out fillBrush, out strokeBrush);
                            
								var fileName        = System.IO.Path.GetFileName(this._selectedPitchSection.SourceFile.FilePath);
								newPolygon3 = this.GeneratePitchRangePolygon(minPitch3, maxPitch3, fileName, fillBrush, strokeBrush);
							
								break;
							}
						}
						if (newPolygon3 != null && index3 != -1)
						{
							Polygon polygon = this._pitchRangePolygons2[index3];
							polygon.Points = newPolygon3.Points;
							polygon.Fill = newPolygon3.Fill;
							polygon.Stroke = newPolygon3.Stroke;
							polygon.Height = newPolygon3.Height;
							polygon.Width = newPolygon3.Width;
							var posX4 = this.PitchNumberToPosX(minPitch3, PianoKeyPosition.Left);
							Canvas.SetLeft(polygon, posX4);
						}
						
						this._dragPitchRangeStatus = DragPitchRange.Min;
					break;
					}
					
					// Full drag: base, min and max all shift by the distance from the press pitch.
					// In NY5Plus Lite projects with two subpatches, the cursor pitch first snaps
					// to a multiple of 12.
					case DragPitchInfo.Full:
					{

						if (this._icSeries == IcSeries.NY5Plus)
						{
							var demoSetting = this._projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;
							if (demoSetting.Type == ProjectType.Lite && demoSetting.ToneSubpatchMaximum == 2)
							{
								var currentPitch = tempSelectedPitch/12*12;
                                var nextPitch = currentPitch + 12;
                                if (tempSelectedPitch - currentPitch < nextPitch - tempSelectedPitch)
                                {
                                    tempSelectedPitch = currentPitch;
                                }
                                else
                                {
                                    tempSelectedPitch = nextPitch;
                                }
							}
						}

						
						
						// For example, base 60, min 55 and max 65, pressed at 62 with the cursor
						// at 66, give a shift of 4 and the values 64, 59 and 69. Each value is
						// clamped on its own, so near the limits the range narrows instead of the
						// whole block stopping.
						int distantPitch = tempSelectedPitch - this._selectedPitch;
						int tempBasePitch = this._selectedPitchSection.BasePitch + distantPitch;
						int tempMinPitch = this._selectedPitchSection.MinPitch + distantPitch;
						int tempMaxPitch = this._selectedPitchSection.MaxPitch + distantPitch;
						
						if (tempSelectedPitch > maxPitch)
						{
							tempSelectedPitch = maxPitch;
						}
						
						if (tempSelectedPitch < minPitch)
						{
							tempSelectedPitch = minPitch;
						}
						
						if (tempBasePitch > maxPitch)
						{
							tempBasePitch = maxPitch;
						}

						if (tempBasePitch < minPitch)
						{
							tempBasePitch = minPitch;
						}

						if (tempMinPitch > maxPitch)
						{
							tempMinPitch = maxPitch;
						}

						if (tempMinPitch < minPitch)
						{
							tempMinPitch = minPitch;
						}

						if (tempMaxPitch > maxPitch)
						{
							tempMaxPitch = maxPitch;
						}

						if (tempMaxPitch < minPitch)
						{
							tempMaxPitch = minPitch;
						}
						
						// All three markers are repositioned at the centres of their shifted
						// pitches.
						var posX4		= this.PitchNumberToPosX(tempBasePitch, PianoKeyPosition.Center);
						var minPosX	= this.PitchNumberToPosX(tempMinPitch, PianoKeyPosition.Center);
						var maxPosX	= this.PitchNumberToPosX(tempMaxPitch, PianoKeyPosition.Center);
						this.SetPitchInfoPosX("Base", posX4);
						this.SetPitchInfoPosX("Min", minPosX);
						this.SetPitchInfoPosX("Max", maxPosX);


						Polygon newPolygon4 = null;
						int index4 = -1;
						foreach (Polygon polygon in this._pitchRangePolygons2)
						{
							var pitchSection = polygon.Tag as PitchSection;
							if (pitchSection != null && (object)pitchSection == (object)this._selectedPitchSection)
							{
								index4 = this._pitchRangePolygons2.IndexOf(polygon);
								Brush fillBrush = Brushes.LightGreen;
                            	Brush strokeBrush = Brushes.Green;
                            
								var projectService = this._projectService;
								var demoSetting = projectService.GetCurrentDemoSetting();
								// The brush is chosen from the previewed min and max but from the
								// section's stored base pitch.
								GetPitchRangePolygonBrush(tempMaxPitch, tempMinPitch, this._selectedPitchSection.BasePitch, this._selectedPitchSection.SourceFile.SampleRate, this._selectedPitchSection.Mode, this._selectedPitchSection.LoopRange, demoSetting, out fillBrush, out strokeBrush);
                            
								var fileName        = System.IO.Path.GetFileName(this._selectedPitchSection.SourceFile.FilePath);
								newPolygon4 = this.GeneratePitchRangePolygon(tempMinPitch, tempMaxPitch, fileName, fillBrush, strokeBrush);
							
								break;
							}
						}
						if (newPolygon4 != null && index4 != -1)
						{
							Polygon polygon = this._pitchRangePolygons2[index4];
							polygon.Points = newPolygon4.Points;
							polygon.Fill = newPolygon4.Fill;
							polygon.Stroke = newPolygon4.Stroke;
							polygon.Height = newPolygon4.Height;
							polygon.Width = newPolygon4.Width;
							var posX5 = this.PitchNumberToPosX(tempMinPitch, PianoKeyPosition.Left);
							Canvas.SetLeft(polygon, posX5);
						}
						
						
						// The shifted base becomes the pending value; release derives the shift
						// for min and max from it.
						this._tartgetPitch = tempBasePitch;
						this._dragPitchRangeStatus = DragPitchRange.Full;
					break;
					}
					}
					
					this.RefreshPianoKeyStatus();
				}
			}
			else if (e.LeftButton == MouseButtonState.Released && e.MiddleButton == MouseButtonState.Released && e.RightButton == MouseButtonState.Released)
			{
				// Hover feedback runs only when no mouse button is held.
				var element			= e.Source as ItemsControl;
				var mousePosition	= e.GetPosition(element);
				
				bool isTopMouse = false;
				for (var i = this._pitchInfoPolygons.Count - 1; i >= 0; i--)
				{
					var polygon = this._pitchInfoPolygons[i];
					
					double posX = Canvas.GetLeft(polygon);
					double posY = Canvas.GetTop(polygon);
					
					// This uses the same 7-unit left margin as the press handler, so the hand
					// cursor appears wherever a press would start a drag.
					if (((posX - 7 <= mousePosition.X) && (mousePosition.X <= posX + polygon.ActualWidth)) && (posY <= mousePosition.Y && mousePosition.Y <= posY + polygon.ActualHeight))
					{
						string	polygonTag = polygon.Tag.ToString();
						
						if (polygonTag == "Base" || polygonTag == "Min" || polygonTag == "Max")
						{
							isTopMouse = true;
							break;
						}
					}
				}

				if (!isTopMouse)
				{
					// The label hit box here uses the rendered ActualWidth and ActualHeight, while
					// the press handler uses the measured text size.
					foreach (var textBlock in this._pitchInfoTextBlocks)
					{
						double posX = Canvas.GetLeft(textBlock);
					    double posY = Canvas.GetTop(textBlock);
					
						if ((posY <= mousePosition.Y && mousePosition.Y <= posY + textBlock.ActualHeight) && (posX <= mousePosition.X && mousePosition.X <= posX + textBlock.ActualWidth))
					    {
							isTopMouse = true;
							break;
						}
					}
				}

       			if (isTopMouse)
       			{
                	element.Cursor = Cursors.Hand;
                	return;
       			}
                element.Cursor = Cursors.Arrow;
			}
		}

		/// <summary>
		/// Commits a marker drag to the selected section. It then clears the drag fields and the
		/// selected range polygon and redraws the whole editor.
		/// </summary>
		private void ExecutePitchInfoMouseUp(MouseButtonEventArgs e)
		{
            if (this._selectedPitchSection != null && this._tartgetPitch != -1)
            {
                if (this._dragPitchInfo == DragPitchInfo.BasePitch)
                {
                    // The base pitch is written directly, except in NY5Plus Lite projects with two
                    // subpatches, where the new base must not repeat a base already in use.
                    bool isModify = true;
                    var demoSetting = this._projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;
                    if (demoSetting != null && demoSetting.Type == ProjectType.Lite && demoSetting.ToneSubpatchMaximum == 2)
                    {
                        isModify = false;
                    }

                    if (isModify)
                    {
                        this._selectedPitchSection.BasePitch = this._tartgetPitch;
                    }
                    else
                    {
                        // The change is refused when the target is in the collection returned for
                        // this section. Message 2014 shows the pitch name and the instrument's
                        // index padded to three digits, so 5 becomes "005", and the base stays
                        // unchanged.
                        if (this._projectService.GetInstrumentUsedBasePitch(this._selectedPitchSection).Contains(this._tartgetPitch))
                        {
                            var basePitchStr = PitchTable.GetPitchStringByIntFromExtendPitchTable(this._tartgetPitch);
                            var idbFile = this._projectService.GetCurrentIdbFile();
                            var instrument = this._projectService.GetInstrumentByPitchSection(this._selectedPitchSection);
                            var instrumentIndexStr = idbFile.Instruments.IndexOf(instrument).ToString("D3");
                            string[] message = {basePitchStr, instrumentIndexStr};
                            var strMessage = MessageService.GetMessage(2014,
                                message);
                            MessageBox.Show(strMessage, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                        else
                        {
                            if (demoSetting != null && demoSetting.Type == ProjectType.Lite &&
                                demoSetting.ToneSubpatchMaximum == 2 && this._projectService != null)
                            {
                                // The service is told about the new base before BasePitch is
                                // assigned on the section.
                                this._projectService.Ny5PlusToneSetBasePitch(this._selectedPitchSection,
                                    this._tartgetPitch);
                            }

                            this._selectedPitchSection.BasePitch = this._tartgetPitch;
                        }
                    }

                    // With four subpatches, min and max are always recomputed from the base. This
                    // is why the press handler allows only base drags in that setup.
                    if (demoSetting != null && demoSetting.Type == ProjectType.Lite &&
                        demoSetting.ToneSubpatchMaximum == 4)
                    {
                        this._selectedPitchSection.MaxPitch =
                            PitchUtility.GetNy5PlusToneMaxPitchByBasePitch(demoSetting.ToneSubpatchMaximum,
                                this._selectedPitchSection.BasePitch);
                        this._selectedPitchSection.MinPitch =
                            PitchUtility.GetNy5PlusToneMinPitchByBasePitch(demoSetting.ToneSubpatchMaximum,
                                this._selectedPitchSection.BasePitch);
                    }
                }
                else if (this._dragPitchInfo == DragPitchInfo.MaxPitch)
                {
                    // The same ordering rule as the range handler applies: MinPitch is lowered
                    // first so it never exceeds MaxPitch.
                    if (this._tartgetPitch < this._selectedPitchSection.MinPitch)
                    {
                        this._selectedPitchSection.MinPitch = this._tartgetPitch;
                    }

                    this._selectedPitchSection.MaxPitch = this._tartgetPitch;
                }
                else if (this._dragPitchInfo == DragPitchInfo.MinPitch)
                {
                    if (this._tartgetPitch > this._selectedPitchSection.MaxPitch)
                    {
                        this._selectedPitchSection.MaxPitch = this._tartgetPitch;
                    }

                    this._selectedPitchSection.MinPitch = this._tartgetPitch;
                }
                else if (this._dragPitchInfo == DragPitchInfo.Full)
                {
                    // The shift is measured before BasePitch is overwritten; measured afterwards,
                    // it would always be zero.
                    int distantPitch = this._tartgetPitch - this._selectedPitchSection.BasePitch;

                    // The base moves only when the target is not in the used-base collection. Min
                    // and max are shifted by the same distance either way.
                    if (!this._projectService.GetInstrumentUsedBasePitch(this._selectedPitchSection)
                            .Contains(this._tartgetPitch))
                    {
                        if (this._projectService != null)
                        {
                            this._projectService.Ny5PlusToneSetBasePitch(this._selectedPitchSection, this._tartgetPitch);
                        }

                        this._selectedPitchSection.BasePitch = this._tartgetPitch;
                    }

                    int tempMaxPitch = this._selectedPitchSection.MaxPitch + distantPitch;
                    int tempMinPitch = this._selectedPitchSection.MinPitch + distantPitch;

                    // These limits match those used while dragging, so each bound is clamped the
                    // same way the preview was.
                    var maxPitch = PitchUtility.SupportedMaxPitchNumber;
                    var minPitch = PitchUtility.SupportedMinPitchNumber;
                    if (this._icSeries == IcSeries.NX1)
                    {
                        maxPitch = PitchUtility.Nx1SupportedMaxPitchNumber;
                        minPitch = PitchUtility.Nx1SupportedMinPitchNumber;
                    }
                    else if (this._icSeries == IcSeries.NY5Plus)
                    {
                        var demoSetting = this._projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;
                        if (demoSetting.Type == ProjectType.Lite)
                        {
                            maxPitch = PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
                            minPitch = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
                        }
                    }

                    if (tempMaxPitch < minPitch)
                    {
                        tempMaxPitch = minPitch;
                    }
                    else if (tempMaxPitch > maxPitch)
                    {
                        tempMaxPitch = maxPitch;
                    }

                    if (tempMinPitch < minPitch)
                    {
                        tempMinPitch = minPitch;
                    }
                    else if (tempMinPitch > maxPitch)
                    {
                        tempMinPitch = maxPitch;
                    }

                    this._selectedPitchSection.MaxPitch = tempMaxPitch;
                    this._selectedPitchSection.MinPitch = tempMinPitch;
                }

                this._tartgetPitch = -1;
            }


            // _selectedPitchSection is kept; only the range polygon and the drag fields are reset.
            this._selectedPitchRangePolygon = null;
            this._selectedPitch = 0;
            this._dragPitchRangeStatus = DragPitchRange.None;
            this._dragPitchInfo = DragPitchInfo.None;

            this.GeneratePianoPitchEditorContent();
            this.ClearDragPitchRangeString();
            
            var element = e.Source as ItemsControl;
            if (element != null)
            {
        		element.Cursor = Cursors.Arrow;
            	element.ReleaseMouseCapture();
            }

		}
		
		/// <summary>
		/// Asks the dialog service for a new subpatch file. A null result adds nothing; otherwise
		/// the file is wrapped in a one-item list for AddPitchSection2.
		/// </summary>
		private void ExecuteAddSubpatch()
		{
            if (this._instrument == null)
            {
                return;
            }
            WavFile wavFile = this._dialogService.NewPitchSection();
            if (wavFile != null)
            {
                this._projectService.AddPitchSection2(this._instrument, new System.Collections.Generic.List<WavFile> { wavFile });
            }
		}
		
		/// <summary>
		/// Needs an instrument and passes the currently selected section to the service for
		/// removal.
		/// </summary>
		private void ExecuteRemoveSubpatch()
		{
            if (this._instrument == null)
            {
                return;
            }
            this._projectService.RemovePitchSection(this._selectedPitchSection);
		}
		
		/// <summary>
		/// Sets the selected section's range automatically, choosing the routine by demo setting
		/// type. NY5Plus has its own routine. NY6 and both NY7 settings pass their system clock,
		/// cast to int, along with a series; the two NY7 settings both send IcSeries.NY7. NX1
		/// passes 12. Other types change nothing, but the editor is still redrawn.
		/// </summary>
		private void ExecuteAutoPitchRange()
		{
			if (this._instrument != null && this._selectedPitchSection != null)
			{
				var demoSetting = this._projectService.GetCurrentDemoSetting();
				
				if (demoSetting is Ny5PlusDemoSetting)
				{
					PitchUtility.Ny5PlusAutoValidPitchRange(this._instrument, this._selectedPitchSection);
				}
				else if (demoSetting is Ny6DemoSetting)
				{
					var demoSetting2 = demoSetting as Ny6DemoSetting;
					var demoClock = (long)demoSetting2.SystemClock;
					PitchUtility.AutoValidPitchRange(this._instrument, this._selectedPitchSection, (int)demoClock, IcSeries.NY6);
				}
				else if (demoSetting is Ny7aDemoSetting)
				{
					var demoSetting2 = demoSetting as Ny7aDemoSetting;
					var demoClock = (long)demoSetting2.SystemClock;
					PitchUtility.AutoValidPitchRange(this._instrument, this._selectedPitchSection, (int)demoClock, IcSeries.NY7);
				}
				else if (demoSetting is Ny7bcDemoSetting)
				{
					var demoSetting2 = demoSetting as Ny7bcDemoSetting;
					var demoClock = (long)demoSetting2.SystemClock;
					PitchUtility.AutoValidPitchRange(this._instrument, this._selectedPitchSection, (int)demoClock, IcSeries.NY7);
				}
				else if (demoSetting is Nx1DemoSetting)
				{
					PitchUtility.Nx1SetPitchRange(this._instrument, this._selectedPitchSection, 12);
				}
				
				this.GeneratePianoPitchEditorContent();
			}
		}
        #endregion
    }
}
