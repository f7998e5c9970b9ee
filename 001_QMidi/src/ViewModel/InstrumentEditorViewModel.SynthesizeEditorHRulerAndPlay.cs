/*
 * Drives the synthesize editor's horizontal ruler, its amplitude envelope nodes and the playback
 * of synthesized samples. Ruler handlers resize, switch units, zoom on the wheel and pan by
 * dragging. Panning needs a left-button press to store the anchor X position and start value
 * before moves arrive, and every move redraws all wave-area layers. Envelope edits and imports
 * rewrite the sample-indexed node list and the sustain, release and attack/decay ranges, then
 * regenerate the synthesized samples and the drawings. Playback copies those samples and plays
 * them either through NAudio or by writing a temporary WAV file for MediaPlayer.
 */
#region NameSpaces

using GalaSoft.MvvmLight.CommandWpf;
using Q_Midi.Model;
using Q_Midi.Service;
using Q_Midi.Utility;
using Q_Midi.SharedComponent.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

#endregion

namespace Q_Midi.ViewModel
{
  /// <summary>
  ///   乐器编辑界面 ViewModel
  /// </summary>
  public partial class InstrumentEditorViewModel : GalaSoft.MvvmLight.ViewModelBase
  {
    #region Private Methods

    /// <summary>
    /// Stores the new ruler size and recomputes how many pixels one scale step spans. For example,
    /// width 1000, TotalOffset 40, a value span of 48000 and ValuePerScale 4800 give (960 / 48000)
    /// * 4800 = 96 pixels per step.
    /// </summary>
    private void ExecuteSynthesizeEditorHRulerSizeChanged(SizeChangedEventArgs e)
    {
      _synthesizeEditorHRulerSize = e.NewSize;
      _synthesizeEditorHRulerProperties.PixelPerScale =
        (_synthesizeEditorHRulerSize.Width - _synthesizeEditorHRulerProperties.TotalOffset) /
        (_synthesizeEditorHRulerProperties.Maximum - _synthesizeEditorHRulerProperties.Minimum) *
        _synthesizeEditorHRulerProperties.ValuePerScale;
      // A change that affects only the height still updates PixelPerScale, but the tick marks are
      // redrawn only when the width changes.
      if (e.WidthChanged)
      {
        GenerateSynthesizeEditorHRulerContent();
      }
    }

    /// <summary>
    /// A left click flips the ruler unit between Sample and Time, and nothing happens while no wav
    /// file is loaded. A unit that is neither of the two is left as it is, but the redraw below
    /// still runs.
    /// </summary>
    private void ExecuteSynthesizeEditorHRulerUnitChanged(MouseButtonEventArgs e)
    {
      if (_wavFile == null)
      {
        return;
      }
      if (e.ChangedButton == MouseButton.Left && _synthesizeEditorHRulerProperties != null)
      {
        // 只有左击才能切换横向标尺刻度单位
        if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Sample)
        {
          _synthesizeEditorHRulerProperties.Unit = HorizontalScaleUnit.Time;
        }
        else if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
        {
          _synthesizeEditorHRulerProperties.Unit = HorizontalScaleUnit.Sample;
        }
        // The ruler labels, the grid lines and the information text all depend on the unit, so all
        // three are rebuilt together.
        GenerateSynthesizeEditorHRulerContent();
        GenerateEditWavAreaVerticalGridLines();
        RefreshSynthesizeEditorInformation();
      }
    }

    /// <summary>
    /// Zooms the waveform horizontally around the sample under the mouse. The wheel is ignored
    /// during playback and while no wav file is loaded.
    /// </summary>
    private void ExecuteSynthesizeEditorHRulerMouseWheel(MouseWheelEventArgs e)
    {
      if (_synthesizeEditorIsPlaying)
      {
        return;
      }
      if (_wavFile == null)
      {
        return;
      }

      UserControl userControl = e.Source as UserControl;
      if (userControl == null)
      {
        return;
      }

      // The integer division by 120 turns each standard wheel notch into one zoom step: 120 gives
      // 1 and -240 gives -2. Smaller deltas, such as 40, give 0 and do not zoom, but the cursor
      // below is still updated.
      if (e.Delta != 0)
      {
        // Got Zoom, let ViewModel update model and VisualProperty            
        int zoomDir = e.Delta / 120;
        if (zoomDir != 0)
        {
          // The mouse X position is converted to a sample index first, so the zoom stays anchored
          // at the point under the pointer. The synthesize time is then retuned to the new view.
          Point point = e.GetPosition(userControl);
          long sampleIndex = SynthesizeEditorPosXToSampleIndex(point.X);
          SynthesizeEditorZoomInOutHorizontally(sampleIndex, zoomDir);
          AutoTuneSynthesizeTime();
        }
      }
      //通过鼠标滚轮改变波形缩放系数后影响鼠标样式
      if (_synthesizeEditorHRulerProperties.Ratio > 1)
      {
        userControl.Cursor = Cursors.Hand;
      }
      else
      {
        userControl.Cursor = Cursors.Arrow;
      }
    }

    /// <summary>
    /// Records the drag anchor: the pointer X position and the ruler StartValue at the moment of
    /// the press. The move handler measures the total offset from this anchor rather than step by
    /// step.
    /// </summary>
    private void ExecuteSynthesizeEditorHRulerMouseDown(MouseButtonEventArgs e)
    {
      if (e.ChangedButton == MouseButton.Left)
      {
        UserControl userControl = e.Source as UserControl;
        if (userControl == null)
        {
          return;
        }

        Point point = e.GetPosition(userControl);
        _synthesizeEditorHRulerPrevMouseLeftDownPosX = point.X;
        _synthesizeEditorHRulerPrevMouseLeftDownSampleIndex = _synthesizeEditorHRulerProperties.StartValue;
        // Capturing the mouse keeps move and up events coming to this control while the pointer
        // leaves it during a drag.
        userControl.CaptureMouse();
      }
    }

    /// <summary>
    /// Pans the zoomed view while the left button is held. When Ratio is 1 or less the whole range
    /// already fits, so the handler only resets the cursor and returns.
    /// </summary>
    private void ExecuteSynthesizeEditorHRulerMouseMove(MouseEventArgs e)
    {
      UserControl userControl = e.Source as UserControl;
      if (userControl == null)
      {
        return;
      }
      if (_synthesizeEditorHRulerProperties.Ratio > 1)
      {
        userControl.Cursor = Cursors.Hand;
      }
      else
      {
        userControl.Cursor = Cursors.Arrow;
        return;
      }
      if (e.LeftButton == MouseButtonState.Pressed)
      {
        Point point = e.GetPosition(userControl);
        // 根据当前鼠标X轴绝对位置和左键按下的绝对位置即刻获知用户在XDirection的移动距离
        double moveX = point.X - _synthesizeEditorHRulerPrevMouseLeftDownPosX; // Ruler横坐标轴上的实际移动距离，未考虑放大系数
        if (moveX == 0)
        {
          return;  //如果没有实际移动，就直接跳出
        }
        // 根据ratio放大倍数求得波形X轴的实际移动距离                    
        double moveSampleValue = moveX / (_synthesizeEditorHRulerProperties.PixelPerScale * _synthesizeEditorHRulerProperties.Ratio) * _synthesizeEditorHRulerProperties.ValuePerScale;
        // Pixels become ruler values through PixelPerScale * Ratio. With 96 pixels, Ratio 2 and
        // ValuePerScale 4800, one pixel equals 25 samples, so dragging 40 pixels to the right
        // lowers StartValue by 1000 and the content follows the mouse.
        double perScaleSamples = _synthesizeEditorHRulerPrevMouseLeftDownSampleIndex + (-1 * moveSampleValue); //每移动PixelPerScale*ScaleFactor像素横坐标轴波形采样点总数
        //光标不能向左侧离开最小值
        if (perScaleSamples < 0)
        {
          perScaleSamples = 0;
        }
        //光标不能向右侧离开最大值UnitSeconds
        double xGridTotalValues = (_synthesizeEditorHRulerSize.Width - _synthesizeEditorHRulerProperties.TotalOffset) / (_synthesizeEditorHRulerProperties.PixelPerScale * _synthesizeEditorHRulerProperties.Ratio) * _synthesizeEditorHRulerProperties.ValuePerScale;
        // xGridTotalValues is the value span visible at the current zoom. With 960 usable pixels
        // it is 960 / 192 * 4800 = 24000, so for a Maximum of 48000 the StartValue is clamped to
        // 24000 and the last sample stays at the right edge.
        if (perScaleSamples > _synthesizeEditorHRulerProperties.Maximum - xGridTotalValues)
        {
          perScaleSamples = _synthesizeEditorHRulerProperties.Maximum - xGridTotalValues;
        }
        // Every layer of the wave area depends on StartValue, so each one is regenerated after the
        // pan.
        _synthesizeEditorHRulerProperties.StartValue = perScaleSamples;
        GenerateSynthesizeEditorHRulerContent();
        GenerateEditWavAreaHeadTailReleaseRectangles();
        GenerateEditWavAreaVerticalGridLines();
        GenerateEditWavAreaWavPolylines();
        GenerateEditWavAreaSelectModeCanvas();
        GenerateEditWavAreaPencilModeCanvas();
        GenerateEditWavAreaAdsrLineCanvas();

        // The backing field is set and the change raised by name, so the bound scrollbar follows
        // the drag.
        _synthesizeEditorHScrollbarValue = perScaleSamples;
        RaisePropertyChanged("SynthesizeEditorHScrollbarValue");
      }
    }

    /// <summary>
    /// Releases the capture taken on mouse down and clears the anchor after a left-button release.
    /// A later move therefore cannot reuse a stale press position.
    /// </summary>
    private void ExecuteSynthesizeEditorHRulerMouseUp(MouseButtonEventArgs e)
    {
      UserControl uc = e.Source as UserControl;
      if (uc != null)
      {
        if (uc.IsMouseCaptured)
        {
          uc.ReleaseMouseCapture();
        }
      }
      if (e.ChangedButton == MouseButton.Left)
      {
        _synthesizeEditorHRulerPrevMouseLeftDownPosX = 0;
        _synthesizeEditorHRulerPrevMouseLeftDownSampleIndex = 0;
      }
    }

    /// <summary>
    /// Removes the nodes whose abscissa lies strictly between the two indices. Nodes that sit
    /// exactly on a boundary are kept, so the range edges survive and become a straight segment.
    /// </summary>
    private void RemoveSynthesizeEditorAmplitudeNodesBySampleIndex(long startIndex, long endIndex)
    {
      //标记要删除的节点索引
      List<int> removeIndex = new List<int>();
      foreach (INode node in _synthesizeEditorAmplitudeNodes)
      {
        if (startIndex < node.Abscissa && node.Abscissa < endIndex)
        {
          removeIndex.Add(_synthesizeEditorAmplitudeNodes.IndexOf(node));
        }
      }
      //反向遍历删除要删除的节点
      if (removeIndex.Count > 0)
      {
        // Indices are collected first because the list cannot change inside a foreach. They are
        // then removed from highest to lowest, so earlier removals do not shift the positions
        // still to be removed.
        removeIndex.Reverse();
        foreach (int removeitem in removeIndex)
        {
          _synthesizeEditorAmplitudeNodes.RemoveAt(removeitem);
        }
        removeIndex.Clear();
      }
    }

    /// <summary>
    /// Resets the amplitude envelope to a default shape for the current synthesize mode, then
    /// resynthesizes and redraws. Nothing happens during playback.
    /// </summary>
    private void ExecuteSynthesizeEditorClearAllAmplitudeNodes()
    {
      if (_synthesizeEditorIsPlaying)
      {
        return;
      }
      else if (_icSeries == IcSeries.NY5Plus && (_projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite)
      {
        // In an NY5Plus Lite project, clearing goes ahead only when no timbre is set and the pitch
        // section is either absent or already has an env file.
        if (_pitchSection != null && _pitchSection.EnvFile == null)
        {
          return;
        }
        else if (_timbre != null)
        {
          return;
        }
      }
      // Each mode either rebuilds the node list from scratch or, when a release range exists,
      // flattens each ADSR region by removing its interior nodes and keeping its boundary nodes.
      if (_synthesizeEditorAmplitudeNodes != null && _wavFile != null)
      {
        switch (_synthesizeEditorSynthesizeMode)
        {
          // With no release range, the envelope becomes a flat 100% line across the synthesized
          // length. When a tail loop exists, a full-amplitude node is inserted at the loop start,
          // and that point ends the attack/decay range.
          case SynthesizeMode.HeadAndTail:
            if (_synthesizeEditorReleaseRange == null)
            {
              _synthesizeEditorAmplitudeNodes.Clear();
              int lvl100 = WavUtility.PercentageToSampleValue(100);
              INode node0 = new LineNode(0, lvl100);
              INode node1 = new LineNode(_synthesizeSampleCount - 1, lvl100);
              _synthesizeEditorAmplitudeNodes.Add(node0);
              _synthesizeEditorAmplitudeNodes.Add(node1);
              if (_tailEditorLoopRange == null)
              {
                _synthesizeEditorAttackDecayRange = null;
              }
              else
              {
                _synthesizeEditorAttackDecayRange = new Range(0, _tailEditorLoopRange.Start);
                INode node = new LineNode(_tailEditorLoopRange.Start, 32767);
                _synthesizeEditorAmplitudeNodes.Insert(1, node);
              }
            }
            else
            {
              // With a release range, the interior nodes are removed from the attack/decay region,
              // the gap up to sustain or release (starting at 0 when there is no attack/decay),
              // the sustain region and the release region.
              if (_synthesizeEditorAttackDecayRange != null)
              {
                RemoveSynthesizeEditorAmplitudeNodesBySampleIndex(_synthesizeEditorAttackDecayRange.Start, _synthesizeEditorAttackDecayRange.End);
              }
              if (_synthesizeEditorSustainRange == null)
              {
                long attackDecayEnd = 0;
                if (_synthesizeEditorAttackDecayRange != null)
                {
                  attackDecayEnd = _synthesizeEditorAttackDecayRange.End;
                }
                RemoveSynthesizeEditorAmplitudeNodesBySampleIndex(attackDecayEnd, _synthesizeEditorReleaseRange.Start);
              }
              else
              {
                long attackDecayEnd = 0;
                if (_synthesizeEditorAttackDecayRange != null)
                {
                  attackDecayEnd = _synthesizeEditorAttackDecayRange.End;
                }
                RemoveSynthesizeEditorAmplitudeNodesBySampleIndex(attackDecayEnd, _synthesizeEditorSustainRange.Start);
                RemoveSynthesizeEditorAmplitudeNodesBySampleIndex(_synthesizeEditorSustainRange.Start, _synthesizeEditorSustainRange.End);
              }
              RemoveSynthesizeEditorAmplitudeNodesBySampleIndex(_synthesizeEditorReleaseRange.Start, _synthesizeEditorReleaseRange.End);
            }
            break;
          // Unlike the other modes, the flat line here ends at the last sample of the wav file
          // itself rather than at _synthesizeSampleCount - 1.
          case SynthesizeMode.HeadOnly:
            if (_synthesizeEditorReleaseRange == null)
            {
              _synthesizeEditorAmplitudeNodes.Clear();
              int lvl100 = WavUtility.PercentageToSampleValue(100);
              INode node0 = new LineNode(0, lvl100);
              INode node1 = new LineNode(_wavFile.Samples.Count - 1, lvl100);
              _synthesizeEditorAmplitudeNodes.Add(node0);
              _synthesizeEditorAmplitudeNodes.Add(node1);
            }
            else
            {
              // With a release range, the envelope is rebuilt as 100% up to the release start and
              // then a straight ramp down to 0 at the release end.
              _synthesizeEditorAmplitudeNodes.Clear();
              int lvl100 = WavUtility.PercentageToSampleValue(100);
              INode node0 = new LineNode(0, lvl100);
              INode node1 = new LineNode(_synthesizeEditorReleaseRange.Start, lvl100);
              INode node2 = new LineNode(_synthesizeEditorReleaseRange.End, 0);
              _synthesizeEditorAmplitudeNodes.Add(node0);
              _synthesizeEditorAmplitudeNodes.Add(node1);
              _synthesizeEditorAmplitudeNodes.Add(node2);
            }
            break;
          // Works like the head-and-tail case, but the removal starts at sample 0 because there is
          // no attack/decay region to keep.
          case SynthesizeMode.TailOnly:
            if (_synthesizeEditorReleaseRange == null)
            {
              _synthesizeEditorAmplitudeNodes.Clear();
              int lvl100 = WavUtility.PercentageToSampleValue(100);
              INode node0 = new LineNode(0, lvl100);
              INode node1 = new LineNode(_synthesizeSampleCount - 1, lvl100);
              _synthesizeEditorAmplitudeNodes.Add(node0);
              _synthesizeEditorAmplitudeNodes.Add(node1);
            }
            else
            {
              if (_synthesizeEditorSustainRange == null)
              {
                RemoveSynthesizeEditorAmplitudeNodesBySampleIndex(0, _synthesizeEditorReleaseRange.Start);
              }
              else
              {
                RemoveSynthesizeEditorAmplitudeNodesBySampleIndex(0, _synthesizeEditorSustainRange.Start);
                RemoveSynthesizeEditorAmplitudeNodesBySampleIndex(_synthesizeEditorSustainRange.Start, _synthesizeEditorSustainRange.End);
              }
              RemoveSynthesizeEditorAmplitudeNodesBySampleIndex(_synthesizeEditorReleaseRange.Start, _synthesizeEditorReleaseRange.End);
            }
            break;
        }

        // The samples must be regenerated from the new nodes before the content is drawn, because
        // the drawing reads them.
        GenerateSynthesizeEditorSynthesizeSamples();
        GenerateSynthesizeEditorContent();
        //sync data to envFile if it's a Ny5 pitch section
        if (_icSeries == IcSeries.NY5Plus && (_projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite)
        {
          // The nodes are written back to the pitch section's env file in milliseconds and
          // percent. Every node becomes an EnvNode, and the percentages are clamped to 0..100
          // because sample values can map outside that range.
          if (_pitchSection != null && _pitchSection.EnvFile != null)
          {
            _pitchSection.EnvFile.EnvNodes.Clear();
            foreach (INode node in _synthesizeEditorAmplitudeNodes)
            {
              double abscissa = WavUtility.SampleIndexToMs((long)node.Abscissa, _pitchSection.SourceFile.SampleRate);
              double ordinate = WavUtility.SampleValueToPercentage(node.Ordinate);
              if (ordinate < 0)
              {
                ordinate = 0;
              }
              else if (ordinate > 100)
              {
                ordinate = 100;
              }
              EnvNode curvenode = new EnvNode(abscissa, ordinate);
              _pitchSection.EnvFile.EnvNodes.Add(curvenode);
            }
            // 通知音高集合编辑器中的音高集合项和LagerIconPanel中的音高播放集合图标，这两项内容都需要即刻刷新   
            _communicatingService.ReportPitchSectionEnvFileNodesChanged(_pitchSection);
          }
        }
        //触发项目显示内容刷新事件，使之即刻刷新项目中音高集合的数量显示
        _communicatingService.ReportContentChanged();
      }
    }

    /// <summary>
    /// Stops any current playback, then plays a copy of the synthesized samples. Pencil mode plays
    /// the whole buffer. Other modes play from the current sample index to the end, or only the
    /// selection when one exists. An empty buffer, a current index at or past the end, or a
    /// selection that ends outside the buffer plays nothing.
    /// </summary>
    private void ExecuteSynthesizeEditorPlay(Line line)
    {
      ExecuteSynthesizeEditorStop();
      if (Mouse.LeftButton == MouseButtonState.Pressed && _synthesizeEditorMode == EditMode.Pencil && _editWavAreaSelectAmplitudeEllipse != null)   //如果是在绘制包络并且没有发声
      {
        return;
      }

      if (_synthesizeEditorSynthesizeSamples != null)
      {
        if (_synthesizeEditorSynthesizeSamples.Count <= 0)
        {
          return;
        }
        int[] playerSamples = null;
        if (_synthesizeEditorMode == EditMode.Pencil)
        {
          playerSamples = new int[_synthesizeEditorSynthesizeSamples.Count];
          _synthesizeEditorSynthesizeSamples.CopyTo(0, playerSamples, 0, playerSamples.Length);
        }
        else
        {
          if (_synthesizeEditorSelectedSampleRange == null)
          {
            if (_synthesizeEditorCurrentSampleIndex < _synthesizeEditorSynthesizeSamples.Count)
            {
              playerSamples = new int[_synthesizeEditorSynthesizeSamples.Count - _synthesizeEditorCurrentSampleIndex];
              _synthesizeEditorSynthesizeSamples.CopyTo((int)_synthesizeEditorCurrentSampleIndex, playerSamples, 0, playerSamples.Length);
            }
          }
          else
          {
            // The selection may have been dragged backwards, so its ends are put in order first. A
            // selection of 500..200 plays samples 200 through 500, which is 301 samples including
            // both ends.
            long start = Math.Min(_synthesizeEditorSelectedSampleRange.Start, _synthesizeEditorSelectedSampleRange.End);
            long end = Math.Max(_synthesizeEditorSelectedSampleRange.Start, _synthesizeEditorSelectedSampleRange.End);
            if (end < _synthesizeEditorSynthesizeSamples.Count)
            {
              long length = end - start + 1;
              playerSamples = new int[length];
              _synthesizeEditorSynthesizeSamples.CopyTo((int)start, playerSamples, 0, (int)length);
            }
          }
        }
        if (playerSamples != null)
        {
          // Both players below work from this list copy, so later edits to the synthesized buffer
          // do not change a sound that is already playing.
          List<int> streamSamples = new List<int>();
          streamSamples.AddRange(playerSamples);

          try
          {
            SynthesizeEditorShowPlayLine(line);
            // Rates inside the supported range are played as 16-bit mono through a wave provider.
            // Loop mode uses a provider that repeats the samples, and single mode uses one that
            // plays them once.
            if (4000 <= _wavFile.SampleRate && _wavFile.SampleRate <= 44100)
            {
              //note: NAudio的输出采样率只支持4000-44100之间的取值，超出范围会提示采样率不支持的异常
              NAudio.Wave.WaveProvider16 wp = null;
              if (_synthesizeEditorIsLoop)
              {
                wp = new LoopPlayWaveProvider(streamSamples);
              }
              else
              {
                wp = new SinglePlayWaveProvider(streamSamples);
              }
              wp.SetWaveFormat(_wavFile.SampleRate, 1);

              _synthesizeEditorVoiceOutputDevice = new NAudio.Wave.WaveOut();
              // When NAudio stops the output, whether at the end of a single play or on an error,
              // the player is torn down through SynthesizeEditorStopPlayer.
              _synthesizeEditorVoiceOutputDevice.PlaybackStopped += (Object o, NAudio.Wave.StoppedEventArgs e) =>
              {
                SynthesizeEditorStopPlayer();
              };
              _synthesizeEditorVoiceOutputDevice.Volume = 0.5f;
              _synthesizeEditorVoiceOutputDevice.Init(wp);
              _synthesizeEditorVoiceOutputDevice.Play();
            }
            else
            {
              //note: 不同声音文件的采样率可能会不同，先生成临时文件再交给MediaPlayer播放
              short[] streamShortSamples = new short[streamSamples.Count];
              // The int samples are cast to short for the 16-bit WAV writer.
              for (int i = 0; i < streamShortSamples.Length; i++)
              {
                streamShortSamples[i] = (short)streamSamples[i];
              }
              Nyquest.Audio.Core.WavFile wavFile = new Nyquest.Audio.Core.WavFile(_wavFile.SampleRate, streamShortSamples, null);
              string fileName = System.IO.Path.GetFileNameWithoutExtension(_wavFile.FilePath);
              fileName = fileName + "_Env.wav";
              // Each playback gets a fresh random directory under the temp folder, holding a file
              // named after the source wav with an "_Env.wav" suffix. The MediaEnded handler
              // removes both the file and the directory.
              string randomPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
              if (!Directory.Exists(randomPath))
              {
                Directory.CreateDirectory(randomPath);
              }
              _synthesizePlayerTmpFile = System.IO.Path.Combine(randomPath, fileName);
              bool isSucess = wavFile.ToWaveFile(_synthesizePlayerTmpFile);
              // MediaPlayer is started only when the temporary file was written, and MediaEnded is
              // hooked first so that looping and cleanup can happen.
              if (isSucess)
              {
                _synthesizePlayer = new MediaPlayer();
                _synthesizePlayer.MediaEnded += _synthesizePlayer_MediaEnded;
                _synthesizePlayer.Open(new Uri(_synthesizePlayerTmpFile));
                _synthesizePlayer.Play();
              }
            }
          }
          catch (Exception ex)
          {
            // Any failure while starting either player stops playback, logs the message and shows
            // an error box.
            ExecuteSynthesizeEditorStop();
            AppUtility.CreateLogFile(ex.Message);
            MessageBox.Show(MessageService.GetMessage(19), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Error);
          }
        }
      }
    }

    /// <summary>
    /// Handles the end of MediaPlayer playback. In loop mode, Stop followed by Play rewinds the
    /// media and plays it again. Otherwise the player is closed, unhooked and released, and its
    /// temporary file and folder are deleted.
    /// </summary>
    void _synthesizePlayer_MediaEnded(object sender, EventArgs e)
    {
      if (_synthesizePlayer == null)
      {
        return;
      }
      if (_synthesizeEditorIsLoop)
      {
        _synthesizePlayer.Stop();
        _synthesizePlayer.Play();
      }
      else
      {
        _synthesizePlayer.Stop();
        _synthesizePlayer.Close();
        _synthesizePlayer.MediaEnded -= _synthesizePlayer_MediaEnded;
        _synthesizePlayer = null;
        try
        {
          //note：这里不睡眠一段时间就直接删除，反复试听以后会导致MediaPlayer对象无法启动，原因可能是文件没有关闭完成
          //以至于报出访问流可能被读写异常的错误
          Thread.Sleep(100);
          // The file is deleted before its folder, because Directory.Delete without the recursive
          // flag needs the folder to be empty.
          if (File.Exists(_synthesizePlayerTmpFile))
          {
            File.Delete(_synthesizePlayerTmpFile);
          }
          string tempDirPath = System.IO.Path.GetDirectoryName(_synthesizePlayerTmpFile);
          if (Directory.Exists(tempDirPath))
          {
            Directory.Delete(tempDirPath);
          }
          _synthesizePlayerTmpFile = string.Empty;
        }
        catch (Exception ex)
        {
          // Cleanup errors are swallowed, so a file that is still locked never interrupts the
          // editor.
          string msg = ex.Message;
        }
      }
    }

    /// <summary>
    /// Tears down the active player and clears the playing flag. Play calls this first, so a new
    /// play always replaces the old one.
    /// </summary>
    private void ExecuteSynthesizeEditorStop()
    {
      SynthesizeEditorStopPlayer();
      _synthesizeEditorIsPlaying = false;
    }

    /// <summary>
    /// Loads an env file that may carry ADSR information into the editor's sample-based node list.
    /// The nodes are converted from milliseconds and percent to sample index and sample value,
    /// aligned to the head loop, and turned into sustain, release and attack/decay ranges. The
    /// sample length is extended if needed, and then the samples and drawings are regenerated. A
    /// null file is ignored.
    /// </summary>
    private void SynthesizeEditorImportAdsrEnvFile(EnvFile envFile)
    {
      if (envFile == null)
      {
        return;
      }

      // 针对Timbre.EnvFile这样的情况，音量包络adsr中的Sustain范围保持为长度1的约定，
      // 删除Sustain区间内部的包络点，并相应调整Release区间的节点索引。
      if (_timbre != null && envFile.ADSR != null && envFile.ADSR.Sustain != null)
      {
        // The ADSR ranges in the file are node indices, not sample positions. For example, sustain
        // 3..7 drops nodes 4..6, three in all, so sustain becomes 3..4 and a release of 8..10
        // becomes 5..7. The passed envFile is changed in place.
        int sustainStart = (int)envFile.ADSR.Sustain.Start;
        int sustainEnd = (int)envFile.ADSR.Sustain.End;
        if (sustainEnd - sustainStart > 1)
        {
          sustainStart++;
          sustainEnd--;
          int nodesRemoved = sustainEnd - sustainStart + 1;
          envFile.EnvNodes.RemoveRange(sustainStart, sustainEnd - sustainStart + 1);
          envFile.ADSR.Sustain.End = envFile.ADSR.Sustain.Start + 1;
          if (envFile.ADSR.Release != null)
          {
            envFile.ADSR.Release.Start = envFile.ADSR.Release.Start - nodesRemoved;
            envFile.ADSR.Release.End = envFile.ADSR.Release.End - nodesRemoved;
          }
        }
      }

      // 获取当前EnvFile包络中全部的包络点节点的拷贝对象数据
      List<INode> nodesClone = new List<INode>();
      // The nodes are copied and keep their curve or line type, so the conversions below do not
      // change the env file's own nodes.
      for (int i = 0; i < envFile.EnvNodes.Count; i++)
      {
        INode item = envFile.EnvNodes[i];
        INode node = null;
        if (item is CurveNode)
        {
          node = new CurveNode(item.Abscissa, item.Ordinate);
        }
        else
        {
          node = new LineNode(item.Abscissa, item.Ordinate);
        }
        nodesClone.Add(node);
      }
      // 转换为绘图时内部波形编辑器使用的包络数据结构（横坐标抽样示例值、纵坐标为内部波形编辑器声音振幅）    
      for (int i = 0; i < nodesClone.Count; i++)
      {
        // Abscissas change from milliseconds to sample indices at the wav's sample rate, and
        // ordinates change from percent to sample amplitude.
        nodesClone[i].Abscissa = WavUtility.MsToSampleIndex(nodesClone[i].Abscissa, _wavFile.SampleRate);
        nodesClone[i].Ordinate = WavUtility.PercentageToSampleValue(nodesClone[i].Ordinate);
      }
      // 头尾模式下，将导入包络的横坐标与当前包络的第二个节点对齐
      if (_synthesizeEditorSynthesizeMode == SynthesizeMode.HeadAndTail)
      {
        // The alignment applies only when the file's wav has a loop that starts after sample 0.
        // Both node lists need at least two nodes for the shift below.
        bool isHeadExist = true;
        if (envFile.WavFile != null && envFile.WavFile.LoopRange != null)
        {
          long headLoopRangeStart = Math.Min(envFile.WavFile.LoopRange.Start, envFile.WavFile.LoopRange.End);
          if (headLoopRangeStart <= 0)
          {
            isHeadExist = false;
          }
        }
        else
        {
          isHeadExist = false;
        }

        if (isHeadExist)
        {
          // Every imported node except the first is shifted by the same amount, so the head
          // boundary lines up. If the current node 1 is at 2000 and the imported one is at 1500,
          // all nodes from index 1 onward move right by 500 while node 0 stays at 0.
          double adjust = _synthesizeEditorAmplitudeNodes[1].Abscissa - nodesClone[1].Abscissa;
          for (int i = 1; i < nodesClone.Count; i++)
          {
            nodesClone[i].Abscissa = nodesClone[i].Abscissa + adjust;
          }
        }
      }

      // 根据导入的EnvFile中的ADSR调整幅度值Polylines;       
      if (envFile.ADSR != null)
      {
        #region 拷贝已经调整过横坐标的节点到波形编辑器使用的包络数据集合中
        // acquire attack、sustain and release amplitude from envFile's adsr            
        _synthesizeEditorAmplitudeNodes.Clear();
        // The cloned nodes replace the current envelope, so the ADSR node indices below refer to
        // this list.
        for (int i = 0; i < nodesClone.Count; i++)
        {
          _synthesizeEditorAmplitudeNodes.Add(nodesClone[i]);
        }
        #endregion

        #region 显式设置v2的相关包络属性:包含接下来的算法需要的包括Release、Sustain、Attack or Decay边界的动作
        if (envFile.ADSR.Release == null)
        {
          _synthesizeEditorReleaseRange = null;
        }
        else
        {
          // The release and sustain node indices are turned into sample ranges by reading the
          // abscissas of those nodes. This needs the indices to be valid in the cloned list.
          double releaseStart = _synthesizeEditorAmplitudeNodes[(int)envFile.ADSR.Release.Start].Abscissa;
          double releaseEnd = _synthesizeEditorAmplitudeNodes[(int)envFile.ADSR.Release.End].Abscissa;
          _synthesizeEditorReleaseRange = new Range((long)releaseStart, (long)releaseEnd);
        }

        if (envFile.ADSR.Sustain == null)
        {
          _synthesizeEditorSustainRange = null;
        }
        else
        {
          double sustainStart = _synthesizeEditorAmplitudeNodes[(int)envFile.ADSR.Sustain.Start].Abscissa;
          double sustainEnd = _synthesizeEditorAmplitudeNodes[(int)envFile.ADSR.Sustain.End].Abscissa;
          _synthesizeEditorSustainRange = new Range((long)sustainStart, (long)sustainEnd);
        }

        // The attack/decay range depends on the editor's loop. It is empty at 0 when the loop
        // starts at 0, absent when there is no loop, and otherwise runs from 0 to the loop start.
        if (_synthesizeEditorLoopRange != null && _synthesizeEditorLoopRange.Start == 0)    //包络线要与波形环边界点同步，所以不存在AttackDecayRange区间
        {
          _synthesizeEditorAttackDecayRange = new Range(0, 0);
        }
        else if (_synthesizeEditorLoopRange == null)
        {
          _synthesizeEditorAttackDecayRange = null;
        }
        else
        {
          // Node 1 is moved onto the loop start when it differs, so that the envelope boundary and
          // the loop boundary match.
          INode nodeAttackDecay = _synthesizeEditorAmplitudeNodes[1]; //不管是Attack or Decay 的ADSR,第1个点始终是和环边界点重合的

          if (nodeAttackDecay.Abscissa != _synthesizeEditorLoopRange.Start)
          {
            nodeAttackDecay.Abscissa = _synthesizeEditorLoopRange.Start;
          }

          _synthesizeEditorAttackDecayRange = new Range(0, (long)nodeAttackDecay.Abscissa);
        }

        //如果是ADR的包络形态,AttackDecayRange对应的标尺区间上的采样点振幅值应该同步为最大振幅值
        if (_synthesizeEditorAttackDecayRange != null)
        {
          // For a non-empty range, the nodes exactly at its start and end are raised to 32767 and
          // every node between them is removed, which leaves a flat full-amplitude segment.
          if (_synthesizeEditorAttackDecayRange.Start != _synthesizeEditorAttackDecayRange.End)
          {
            //寻找要调整的位置
            INode nodeStart = null;
            INode nodeEnd = null;
            // The search stops at the first node that matches the end. The start match is the last
            // node at the start abscissa before that point. If either match is missing, nothing
            // changes.
            for (int i = 0; i < _synthesizeEditorAmplitudeNodes.Count; i++)
            {
              INode item = _synthesizeEditorAmplitudeNodes[i];
              if (item.Abscissa == _synthesizeEditorAttackDecayRange.Start)
              {
                nodeStart = _synthesizeEditorAmplitudeNodes[i];
              }
              else if (item.Abscissa == _synthesizeEditorAttackDecayRange.End)
              {
                nodeEnd = _synthesizeEditorAmplitudeNodes[i];
                break;
              }
            }

            if (nodeStart != null && nodeEnd != null)
            {
              if (nodeStart.Ordinate != 32767)
              {
                nodeStart.Ordinate = 32767;
              }
              if (nodeEnd.Ordinate != 32767)
              {
                nodeEnd.Ordinate = 32767;
              }

              int startIndex = _synthesizeEditorAmplitudeNodes.IndexOf(nodeStart);
              int endIndex = _synthesizeEditorAmplitudeNodes.IndexOf(nodeEnd);
              if (endIndex - startIndex > 1)
              {
                _synthesizeEditorAmplitudeNodes.RemoveRange(startIndex + 1, endIndex - startIndex - 1);
              }
            }
          }
          else
          {
            // For the empty 0..0 range, only the first node at that abscissa is raised to 32767.
            for (int i = 0; i < _synthesizeEditorAmplitudeNodes.Count; i++)
            {
              INode item = _synthesizeEditorAmplitudeNodes[i];
              if (item.Abscissa == _synthesizeEditorAttackDecayRange.Start)
              {
                if (item.Ordinate != 32767)
                {
                  item.Ordinate = 32767;
                }

                break;
              }
            }
          }
        }
        // The sample-based ranges worked out above are applied through the setters, so the rest of
        // the editor picks them up.
        SetSustainRange(_synthesizeEditorSustainRange);
        SetReleaseRange(_synthesizeEditorReleaseRange);
        #endregion
      }
      else
      {
        // Without ADSR data, the file nodes all become line nodes, and any curve type is lost. The
        // editor's existing sustain and release ranges are used rather than ranges from the file.
        _synthesizeEditorAmplitudeNodes.Clear();
        foreach (INode data in envFile.EnvNodes)
        {
          long sampleIndex = WavUtility.MsToSampleIndex(data.Abscissa, _wavFile.SampleRate);
          int sampleValue = WavUtility.PercentageToSampleValue(data.Ordinate);
          _synthesizeEditorAmplitudeNodes.Add(new LineNode(sampleIndex, sampleValue));
        }

        #region 调整包络线，使播放中播放红线动作Sustain or Release形态的包络线幅度变化动作正常显示    
        //修正Release区间内色块Retangle包络线的错位动作
        if (_synthesizeEditorReleaseRange != null)
        {
          long releaseStart = _synthesizeEditorReleaseRange.Start;
          long releaseEnd = _synthesizeEditorReleaseRange.End;
          foreach (INode node in _synthesizeEditorAmplitudeNodes)
          {
            // Rounding in the millisecond conversion can land a node one sample away from a range
            // edge. Any node within ±1 sample of an edge is snapped onto it, so a node at 999 with
            // a release start of 1000 moves to 1000.
            if (releaseStart - 1 <= node.Abscissa && node.Abscissa <= releaseStart + 1)
            {
              node.Abscissa = releaseStart;
            }
            else if (releaseEnd - 1 <= node.Abscissa && node.Abscissa <= releaseEnd + 1)
            {
              node.Abscissa = releaseEnd;
            }
          }
        }
        //修正Sustain区间色块Retangle包络线的错位动作
        if (_synthesizeEditorSustainRange != null)
        {
          long sustainStart = _synthesizeEditorSustainRange.Start;
          long sustainEnd = _synthesizeEditorSustainRange.End;
          foreach (INode node in _synthesizeEditorAmplitudeNodes)
          {
            if (sustainStart - 1 <= node.Abscissa && node.Abscissa <= sustainStart + 1)
            {
              node.Abscissa = sustainStart;
            }
            else if (sustainEnd - 1 <= node.Abscissa && node.Abscissa <= sustainEnd + 1)
            {
              node.Abscissa = sustainEnd;
            }
          }
        }
        #endregion

        #region 强制显示性的内部调用一下AdjustADSR
        // AdjustADSR is always called in this branch, so the ADSR state is rebuilt from the
        // snapped nodes.
        AdjustADSR();
        #endregion
      }

      // If the last node reaches or passes the synthesized length, the length is extended to that
      // node's abscissa. The new duration is stored in whole milliseconds, rounded half up, on the
      // pitch section, or on the timbre when there is no pitch section.
      INode attackNode = _synthesizeEditorAmplitudeNodes[_synthesizeEditorAmplitudeNodes.Count - 1];
      if (attackNode.Abscissa >= _synthesizeSampleCount)
      {
        _synthesizeSampleCount = (int)attackNode.Abscissa;
        // For example, 22050 samples at 44100 Hz gives exactly 500 ms, while 100 samples gives
        // 2.27 ms, which rounds to 2.
        double previousSeconds = (double)_synthesizeSampleCount / (double)_wavFile.SampleRate * 1000;
        if (previousSeconds % 1 == 0)
        {
          previousSeconds = (int)previousSeconds;
        }
        else
        {
          previousSeconds = (int)(previousSeconds + 0.5);   //四舍五入指定位数
        }
        if (_pitchSection != null)
        {
          _pitchSection.SynthesizeWavTime = previousSeconds;
        }
        else if (_timbre != null)
        {
          _timbre.SynthesizeWavTime = previousSeconds;
        }
      }
      // The pencil canvas is rebuilt first, then the samples are resynthesized, and the polylines
      // and region rectangles that are drawn from those samples come last.
      GenerateEditWavAreaPencilModeCanvas();
      GenerateSynthesizeEditorSynthesizeSamples();
      GenerateEditWavAreaWavPolylines();
      GenerateEditWavAreaHeadTailReleaseRectangles();
    }

    /// <summary>
    /// Imports an env file as plain line nodes, ignoring its ADSR data. It snaps nodes to the
    /// editor's current sustain and release edges, rebuilds the ADSR state, extends the synthesized
    /// length when the last node passes it, and then regenerates the samples and drawings in the
    /// same order as the ADSR import.
    /// </summary>
    private void SynthesizeEditorImportEnvFile(EnvFile envFile)
    {
      // The existing nodes are discarded. Every file node becomes a line node in sample units,
      // whatever its type was.
      _synthesizeEditorAmplitudeNodes.Clear();
      foreach (INode data in envFile.EnvNodes)
      {
        long sampleIndex = WavUtility.MsToSampleIndex(data.Abscissa, _wavFile.SampleRate);
        int sampleValue = WavUtility.PercentageToSampleValue(data.Ordinate);
        _synthesizeEditorAmplitudeNodes.Add(new LineNode(sampleIndex, sampleValue));
      }

      #region 调整包络线，使播放中播放红线动作Sustain or Release形态的包络线幅度变化动作正常显示    
      //修正Release区间内色块Retangle包络线的错位动作
      if (_synthesizeEditorReleaseRange != null)
      {
        long releaseStart = _synthesizeEditorReleaseRange.Start;
        long releaseEnd = _synthesizeEditorReleaseRange.End;
        // The same ±1-sample snapping is used as in the ADSR import, so the colored release and
        // sustain rectangles line up with the envelope.
        foreach (INode node in _synthesizeEditorAmplitudeNodes)
        {
          if (releaseStart - 1 <= node.Abscissa && node.Abscissa <= releaseStart + 1)
          {
            node.Abscissa = releaseStart;
          }
          else if (releaseEnd - 1 <= node.Abscissa && node.Abscissa <= releaseEnd + 1)
          {
            node.Abscissa = releaseEnd;
          }
        }
      }
      //修正Sustain区间色块Retangle包络线的错位动作
      if (_synthesizeEditorSustainRange != null)
      {
        long sustainStart = _synthesizeEditorSustainRange.Start;
        long sustainEnd = _synthesizeEditorSustainRange.End;
        foreach (INode node in _synthesizeEditorAmplitudeNodes)
        {
          if (sustainStart - 1 <= node.Abscissa && node.Abscissa <= sustainStart + 1)
          {
            node.Abscissa = sustainStart;
          }
          else if (sustainEnd - 1 <= node.Abscissa && node.Abscissa <= sustainEnd + 1)
          {
            node.Abscissa = sustainEnd;
          }
        }
      }
      #endregion

      #region 显式设置v2的相关包络属性:强制显示性的内部调用一下AdjustADSR
      // AdjustADSR derives the ADSR state from the snapped node list, so it has to run after the
      // snapping.
      AdjustADSR();
      #endregion

      // This needs at least one node. The length and duration update matches the ADSR import,
      // including the half-up rounding to whole milliseconds.
      INode attackNode = _synthesizeEditorAmplitudeNodes[_synthesizeEditorAmplitudeNodes.Count - 1];
      if (attackNode.Abscissa >= _synthesizeSampleCount)
      {
        _synthesizeSampleCount = (int)attackNode.Abscissa;
        double previousSeconds = (double)_synthesizeSampleCount / (double)_wavFile.SampleRate * 1000;
        if (previousSeconds % 1 == 0)
        {
          previousSeconds = (int)previousSeconds;
        }
        else
        {
          previousSeconds = (int)(previousSeconds + 0.5);   //四舍五入指定位数
        }
        if (_pitchSection != null)
        {
          _pitchSection.SynthesizeWavTime = previousSeconds;
        }
        else if (_timbre != null)
        {
          _timbre.SynthesizeWavTime = previousSeconds;
        }
      }
      GenerateEditWavAreaPencilModeCanvas();
      GenerateSynthesizeEditorSynthesizeSamples();
      GenerateEditWavAreaWavPolylines();
      GenerateEditWavAreaHeadTailReleaseRectangles();
    }

    #endregion
  }  
}
