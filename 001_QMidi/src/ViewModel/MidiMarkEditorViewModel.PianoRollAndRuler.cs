/*
 * Builds the piano-roll keyboard and the horizontal ruler (measure and beat ticks, marker
 * triangles, cursor line) for the MIDI mark editor. The pitch labels on the keyboard play and stop
 * notes. Vertical scrolling (wheel or scrollbar) sets VScrollBarValue. VScrollBarValueToPosY turns
 * that into _pianoKeyStartPosition, and the piano roll, notes and horizontal grid lines are then
 * rebuilt. Horizontal scrolling sets _startTicks, which every ruler tick/pixel conversion reads,
 * and the ruler content, notes and vertical grid lines are then rebuilt. The playable pitch range
 * depends on _icSeries and, for NY5Plus, on whether the current demo setting is Lite. Generators
 * clear their collections, refill them with visible shapes and raise PropertyChanged so bindings
 * redraw.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using NAudio.Wave;
using Nyquest.Audio.Midi;
using Q_Midi.Converters;
using Q_Midi.Utility;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Q_Midi.ViewModel
{
  /// <summary>
  /// Midi Mark 編輯器的ViewModel類別
  /// </summary>
  public partial class MidiMarkEditorViewModel :ViewModelBase
  {
    #region 鋼琴捲軸相關方法
    /// <summary>
    /// 產生一個黑色的鋼琴按鍵
    /// </summary>
    /// <param name="pitchNumber">按鍵的音名編號</param>
    /// <returns>黑色的鋼琴按鍵</returns>
    private Rectangle GenerateBlackPianoKey(int pitchNumber)
    {
      // The Tag holds the pitch number so RefreshPianoKeyStatus can read it back later. The height
      // is truncated to whole pixels in the same way as height2 in GeneratePianoRoll, so the key
      // lines up with its computed position.
      Rectangle blackKey = new Rectangle();
      blackKey.Stroke = Brushes.Black;
      blackKey.StrokeThickness = 1.0;
      blackKey.Fill = Brushes.Black;
      blackKey.Width = _blackKeyWidth;
      blackKey.Height = (int)(_blackKeyHeight * _pianoKeyZoomRatio);
      blackKey.Tag = pitchNumber;
      blackKey.MouseLeftButtonDown += PianoBlackKey_MouseLeftButtonDown;
      blackKey.MouseLeftButtonUp += PianoBlackKey_MouseLeftButtonUp;
      blackKey.RadiusX = 2;
      blackKey.RadiusY = 2;

      // The range defaults to the general limits and is replaced for NX1. For NY5Plus it is
      // replaced only when the demo setting is Lite, which requires that setting to be a
      // Ny5PlusDemoSetting. The same choice is repeated in both label handlers and in
      // RefreshPianoKeyStatus, so all four must change together.
      int minpitch = PitchUtility.SupportedMinPitchNumber;
      int maxpitch = PitchUtility.SupportedMaxPitchNumber;

      if (_icSeries == IcSeries.NX1)
      {
        minpitch = PitchUtility.Nx1SupportedMinPitchNumber;
        maxpitch = PitchUtility.Nx1SupportedMaxPitchNumber;
      }
      else if (_icSeries == IcSeries.NY5Plus)
      {
        var len = _projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;

        if (len.Type == ProjectType.Lite)
        {
          minpitch = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
          maxpitch = PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
        }
      }

      // Both limits are inclusive. Only pitches strictly outside them are grayed.
      if (pitchNumber < minpitch || pitchNumber > maxpitch) // 設定灰色
      {
        blackKey.Fill = Brushes.Gray;
      }

      return blackKey;
    }

    /// <summary>
    /// 音名文字放開滑鼠左鍵事件
    /// </summary>
    /// <param name="sender">TextBlock物件</param>
    /// <param name="e">事件參數</param>
    private void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      // Ends a press started by TextBlock_MouseLeftButtonDown. It restores what that handler
      // highlighted and stops the note.
      if (_midFile == null) // 無MIDI檔案
      {
        return;
      }

      if (sender is TextBlock) // TextBlock物件
      {
        TextBlock textBlock = sender as TextBlock;

        if (textBlock.Tag == null) // 沒資料
        {
          return;
        }

        // The Tag was set by GeneratePianoKeyText, so it is the label's pitch number.
        int pitchNumber = Convert.ToInt32(textBlock.Tag); // 音名編號
        int minpitch = PitchUtility.SupportedMinPitchNumber;
        int maxpitch = PitchUtility.SupportedMaxPitchNumber;

        if (_icSeries == IcSeries.NX1)
        {
          minpitch = PitchUtility.Nx1SupportedMinPitchNumber;
          maxpitch = PitchUtility.Nx1SupportedMaxPitchNumber;
        }
        if (_icSeries == IcSeries.NY5Plus)
        {
          var len = _projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;

          if (len.Type == ProjectType.Lite)
          {
            minpitch = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
            maxpitch = PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
          }
        }

        // Uses the same range test as the down handler, so a label that never started a note does
        // not stop one or reset colors.
        if (pitchNumber < minpitch || pitchNumber > maxpitch) // 不在可播放音名範圍內
        {
          return;
        }

        // Only white keys are searched, because labels are created only for the lowest white key
        // of each octave.
        foreach (Rectangle rectangle in _whiteKeyRectangles) // 逐一取出白色的鋼琴按鍵
        {
          if (rectangle.Tag != null) // 有儲存音名編號
          {
            int number = Convert.ToInt32(rectangle.Tag); // 白色的鋼琴按鍵的音名編號

            if (number == pitchNumber) // 是該文字相對應的白色的鋼琴按鍵
            {
              rectangle.Fill = Brushes.White; // 設定成白色
              _pressKeyRectangle = null;
              break;
            }
          }
        }

        // Uses the label's own pitch rather than _pressKeyPitchNumber.
        StopPianoNote(pitchNumber);

        // Finds the grid line whose Y maps to this pitch and restores it and the following line,
        // which were the two lines painted red on press. A name prefix "blue" before the first
        // underscore restores blue; any other prefix, or no underscore at all, restores green.
        foreach (Line midiNoteViwerLine in _midiNoteViwerHGridLines) // 逐一取出設計區水平格線
        {
          double posY = Canvas.GetTop(midiNoteViwerLine); // 取得這條格線相對於MIDI音符編輯區的Y軸座標
          int tmp = PosYToPitchNumber(posY); // 這條格線相對應的音名編號

          if (tmp == pitchNumber) // 兩個音名編號相等
          {
            if (midiNoteViwerLine.Name.IndexOf("_") != -1)
            {
              if (midiNoteViwerLine.Name.Substring(0, midiNoteViwerLine.Name.IndexOf("_")) == "blue")
              {
                midiNoteViwerLine.Stroke = Brushes.Blue;
              }
              else
              {
                midiNoteViwerLine.Stroke = Brushes.Green;
              }
            }
            else
            {
              midiNoteViwerLine.Stroke = Brushes.Green;
            }

            // The following line in list order, not by Y, is treated as the partner line. It is
            // skipped when the match is the last line.
            int index = _midiNoteViwerHGridLines.IndexOf(midiNoteViwerLine); // 這條格線的索引值

            if (index + 1 < _midiNoteViwerHGridLines.Count) // 尚有下一條格線
            {
              Line line = _midiNoteViwerHGridLines[index + 1]; // 這條格線的下一條格線

              if (line.Name.IndexOf("_") != -1)
              {
                if (line.Name.Substring(0, line.Name.IndexOf("_")) == "blue")
                {
                  line.Stroke = Brushes.Blue;
                }
                else
                {
                  line.Stroke = Brushes.Green;
                }
              }
              else
              {
                line.Stroke = Brushes.Green;
              }
            }

            break;
          }
        }

        // Releases the capture taken on press, which made sure this up event reached the same
        // label.
        textBlock.ReleaseMouseCapture(); // 釋放滑鼠捕獲
      }

      // For a sender that is not a TextBlock, there is no pitch to read, so the pitch stored at
      // press time is stopped instead.
      if (!(sender is TextBlock))
      {
        StopPianoNote(_pressKeyPitchNumber);
      }

      // The TextBlock path normally cleared this already. This catches any remaining highlighted
      // key, for example when no key matched the pitch.
      if (_pressKeyRectangle != null) // 原來設成藍綠色的白色鋼琴按鍵
      {
        _pressKeyRectangle.Fill = Brushes.White; // 設定成白色
        _pressKeyRectangle = null; // 清除儲存的白色的鋼琴按鍵
      }
    }

    /// <summary>
    /// 音名文字按下滑鼠左鍵事件
    /// </summary>
    /// <param name="sender">TextBlock物件</param>
    /// <param name="e">事件參數</param>
    private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      // Starts a press on a pitch label: it highlights the matching white key and two grid lines,
      // plays the note and captures the mouse.
      if (_midFile == null) // 無MIDI檔案
      {
        return;
      }

      if (sender is TextBlock) // TextBlock物件
      {
        TextBlock textBlock = sender as TextBlock;

        if (textBlock.Tag == null) // 沒資料
        {
          return;
        }

        int pitchNumber = Convert.ToInt32(textBlock.Tag); // 音名編號
        int minpitch = PitchUtility.SupportedMinPitchNumber;
        int maxpitch = PitchUtility.SupportedMaxPitchNumber;

        if (_icSeries == IcSeries.NX1)
        {
          minpitch = PitchUtility.Nx1SupportedMinPitchNumber;
          maxpitch = PitchUtility.Nx1SupportedMaxPitchNumber;
        }
        if (_icSeries == IcSeries.NY5Plus)
        {
          var len = _projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;

          if (len.Type == ProjectType.Lite)
          {
            minpitch = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
            maxpitch = PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
          }
        }

        if (pitchNumber < minpitch || pitchNumber > maxpitch) // 不在可播放音名範圍內
        {
          return;
        }

        foreach (Rectangle rectangle in _whiteKeyRectangles) // 逐一取出白色的鋼琴按鍵
        {
          if (rectangle.Tag != null) // 有儲存音名編號
          {
            int number = Convert.ToInt32(rectangle.Tag); // 白色的鋼琴按鍵的音名編號

            if (number == pitchNumber) // 是該文字相對應的白色的鋼琴按鍵
            {
              // Keeps the key so the up handler can restore it to white.
              rectangle.Fill = Brushes.Aquamarine; // 設定成藍綠色
              _pressKeyRectangle = rectangle; // 透過變數儲存
              break;
            }
          }
        }

        // Stored so a release arriving from a sender that is not a label can still stop this note.
        _pressKeyPitchNumber = pitchNumber;
        PlayPianoNote(pitchNumber);

        foreach (Line midiNoteViwerLine in _midiNoteViwerHGridLines) // 逐一取出設計區水平格線
        {
          double posY = Canvas.GetTop(midiNoteViwerLine); // 取得這條格線相對於MIDI音符編輯區的Y軸座標
          int tmp = PosYToPitchNumber(posY); // 這條格線相對應的音名編號

          if (tmp == pitchNumber) // 兩個音名編號相等
          {
            // Marks this pitch's line and the next one in the list. The up handler repaints both
            // from their names.
            midiNoteViwerLine.Stroke = Brushes.Red;

            int index = _midiNoteViwerHGridLines.IndexOf(midiNoteViwerLine); // 這條格線的索引值

            if (index + 1 < _midiNoteViwerHGridLines.Count) // 尚有下一條格線
            {
              Line line = _midiNoteViwerHGridLines[index + 1]; // 這條格線的下一條格線
              line.Stroke = Brushes.Red;
            }

            break;
          }
        }

        // With the mouse captured, the button release is delivered to this label even if the
        // pointer has left it, so the note is always stopped.
        textBlock.CaptureMouse(); // 滑鼠捕獲
      }
    }

    /// <summary>
    /// 產生一個鋼琴按鍵音名文字
    /// </summary>
    /// <param name="pitchNumber">音名編號</param>
    /// <returns>鋼琴按鍵音名文字</returns>
    private TextBlock GeneratePianoKeyText(int pitchNumber)
    {
      TextBlock textBlock = new TextBlock();

      // MIDI pitch 60 is middle C, highlighted in red as a reference point.
      if (pitchNumber == 60) // 為中央C
      {
        textBlock.Foreground = Brushes.Red;
      }

      // Tag carries the number for both mouse handlers, and the text comes from the extended pitch
      // table.
      textBlock.Text = PitchTable.GetPitchStringByIntFromExtendPitchTable(pitchNumber);
      textBlock.Tag = pitchNumber;
      textBlock.MouseLeftButtonDown += TextBlock_MouseLeftButtonDown;
      textBlock.MouseLeftButtonUp += TextBlock_MouseLeftButtonUp;
      return textBlock;
    }

    /// <summary>
    /// 取得FormattedText物件
    /// </summary>
    /// <param name="text">文字</param>
    /// <param name="fontName">字型</param>
    /// <param name="fontSize">字體大小</param>
    /// <returns></returns>
    private FormattedText GetFormattedText(string text, string fontName, double fontSize)
    {
      // Used only to measure label width for right alignment. The brush does not affect the
      // measurement.
      return new FormattedText(
        text,
        System.Globalization.CultureInfo.CurrentUICulture,
        FlowDirection.LeftToRight,
        new Typeface(fontName),
        fontSize,
        Brushes.Black);
    }

    /// <summary>
    /// 產生鋼琴捲軸
    /// </summary>
    private void GeneratePianoRoll()
    {
      // The roll is rebuilt from scratch on every scroll or zoom, so old shapes must be dropped
      // first.
      _whiteKeyRectangles.Clear();
      _blackKeyRectangles.Clear();
      _pitchTextBlocks.Clear();

      // Two white-key heights are needed because white keys next to a black key on both sides are
      // drawn with height1, and the rest with height0. Truncation keeps every edge on whole
      // pixels.
      double height0 = (int)(_whiteKeyHeight1 * _pianoKeyZoomRatio); // C大調音階白色鋼琴按鍵的高度1
      double height1 = (int)(_whiteKeyHeight2 * _pianoKeyZoomRatio); // C大調音階白色鋼琴按鍵的高度2
      double height2 = (int)(_blackKeyHeight * _pianoKeyZoomRatio); // C大調音階黑色鋼琴按鍵的高度
      // Each octave is laid out from its top pitch downward. White keys take offsets 0, -2, -4,
      // -6, -7, -9, -11, the semitone steps from B down to C, and black keys take -1, -3, -5, -8,
      // -10. _pianoMaxPitch is therefore expected to be a B.
      int pitch = _pianoMaxPitch; // 音名編號
      double posY1 = _pianoKeyStartPosition; // Y軸座標

      for (int i = 0; i < _pianoOctaveCount; i++) // 逐一計算每個八度的鋼琴按鍵
      {
        double posY2 = posY1;

        // Keys whose span lies outside the visible area are not created, so the collections hold
        // only the keys on screen.
        if (pianoKeyIsVisible(posY2, height0)) // 鋼琴按鍵可觀看的範圍內
        {
          Rectangle key1 = GenerateWhitePianoKey1(pitch); // 產生一個白色的鋼琴按鍵1
          _whiteKeyRectangles.Add(key1); // 加入集合中
          Canvas.SetTop(key1, posY2); // 配置在左上角
        }

        double posY3 = posY2 + height0; // 計算Y軸座標

        if (pianoKeyIsVisible(posY3, height1)) // 鋼琴按鍵可觀看的範圍內
        {
          Rectangle key2 = GenerateWhitePianoKey2(pitch - 2); // 產生一個白色的鋼琴按鍵2
          _whiteKeyRectangles.Add(key2); // 加入集合中
          Canvas.SetTop(key2, posY3); // 配置在左上角
        }

        double posY4 = posY3 + height1; // 計算Y軸座標

        if (pianoKeyIsVisible(posY4, height1)) // 鋼琴按鍵可觀看的範圍內
        {
          Rectangle key3 = GenerateWhitePianoKey2(pitch - 4); // 產生一個白色的鋼琴按鍵2
          _whiteKeyRectangles.Add(key3); // 加入集合中
          Canvas.SetTop(key3, posY4); // 配置在左上角
        }

        double posY5 = posY4 + height1; // 計算Y軸座標

        if (pianoKeyIsVisible(posY5, height0)) // 鋼琴按鍵可觀看的範圍內
        {
          Rectangle key4 = GenerateWhitePianoKey1(pitch - 6); // 產生一個白色的鋼琴按鍵1
          _whiteKeyRectangles.Add(key4); // 加入集合中
          Canvas.SetTop(key4, posY5); // 配置在左上角
        }

        double posY6 = posY5 + height0; // 計算Y軸座標

        if (pianoKeyIsVisible(posY6, height0)) // 鋼琴按鍵可觀看的範圍內
        {
          Rectangle key5 = GenerateWhitePianoKey1(pitch - 7); // 產生一個白色的鋼琴按鍵1
          _whiteKeyRectangles.Add(key5); // 加入集合中
          Canvas.SetTop(key5, posY6); // 配置在左上角
        }

        double posY7 = posY6 + height0; // 計算Y軸座標

        if (pianoKeyIsVisible(posY7, height1)) // 鋼琴按鍵可觀看的範圍內
        {
          Rectangle key6 = GenerateWhitePianoKey2(pitch - 9); // 產生一個白色的鋼琴按鍵2
          _whiteKeyRectangles.Add(key6); // 加入集合中
          Canvas.SetTop(key6, posY7); // 配置在左上角
        }

        double posY8 = posY7 + height1; // 計算Y軸座標

        if (pianoKeyIsVisible(posY8, height0)) // 鋼琴按鍵可觀看的範圍內
        {
          Rectangle key7 = GenerateWhitePianoKey1(pitch - 11); // 產生一個白色的鋼琴按鍵1
          _whiteKeyRectangles.Add(key7); // 加入集合中
          Canvas.SetTop(key7, posY8); // 配置在左上角
        }

        // The label for the octave's lowest key (offset -11) is created even when that key itself
        // was culled.
        TextBlock textBlock = GeneratePianoKeyText(pitch - 11); // 產生鋼琴按鍵音名文字
        _pitchTextBlocks.Add(textBlock); // 加入集合中
        Canvas.SetLeft(textBlock, 2);
        // The element is measured and arranged before its ActualHeight is read for bottom
        // alignment below.
        textBlock.Measure(new Size());
        textBlock.Arrange(new Rect());
        FormattedText formattedText = GetFormattedText(textBlock.Text, textBlock.FontFamily.Source, textBlock.FontSize);
        // Right-aligns the text 4 pixels inside the white key width, using the width of the text
        // rendered in the label's own font and size.
        Canvas.SetLeft(textBlock, _whiteKeyWidth - formattedText.Width - 4); // 靠右對齊
        Canvas.SetTop(textBlock, posY8 + height0 - textBlock.ActualHeight); // 靠下對齊

        // Each black key is centered on the boundary between its two white neighbours. For
        // example, with height0 = 20, height1 = 15 and height2 = 10, the first black key sits at
        // posY1 + 20 - 5 = posY1 + 15.
        double posY9 = posY1 + height0 - height2 / 2.0; // 計算Y軸座標

        if (pianoKeyIsVisible(posY9, _blackKeyHeight * _pianoKeyZoomRatio)) // 鋼琴按鍵可觀看的範圍內
        {
          Rectangle blackKey1 = GenerateBlackPianoKey(pitch - 1); // 產生一個黑色的鋼琴按鍵
          _blackKeyRectangles.Add(blackKey1); // 加入集合中
          Canvas.SetTop(blackKey1, posY9); // 配置在左上角
        }

        double posY10 = posY1 + height0 + height1 - height2 / 2.0; // 計算Y軸座標

        if (pianoKeyIsVisible(posY10, _blackKeyHeight * _pianoKeyZoomRatio)) // 鋼琴按鍵可觀看的範圍內
        {
          Rectangle blackKey2 = GenerateBlackPianoKey(pitch - 3); // 產生一個黑色的鋼琴按鍵
          _blackKeyRectangles.Add(blackKey2); // 加入集合中
          Canvas.SetTop(blackKey2, posY10); // 配置在左上角
        }

        double posY11 = posY1 + height0 + height1 * 2 - height2 / 2.0; // 計算Y軸座標

        if (pianoKeyIsVisible(posY11, _blackKeyHeight * _pianoKeyZoomRatio)) // 鋼琴按鍵可觀看的範圍內
        {
          Rectangle blackKey3 = GenerateBlackPianoKey(pitch - 5); // 產生一個黑色的鋼琴按鍵
          _blackKeyRectangles.Add(blackKey3); // 加入集合中
          Canvas.SetTop(blackKey3, posY11); // 配置在左上角
        }

        double posY12 = posY1 + height0 * 3 + height1 * 2 - height2 / 2.0; // 計算Y軸座標

        if (pianoKeyIsVisible(posY12, _blackKeyHeight * _pianoKeyZoomRatio)) // 鋼琴按鍵可觀看的範圍內
        {
          Rectangle blackKey4 = GenerateBlackPianoKey(pitch - 8); // 產生一個黑色的鋼琴按鍵
          _blackKeyRectangles.Add(blackKey4); // 加入集合中
          Canvas.SetTop(blackKey4, posY12); // 配置在左上角
        }

        double posY13 = posY1 + height0 * 3 + height1 * 3 - height2 / 2.0; // 計算Y軸座標

        if (pianoKeyIsVisible(posY13, _blackKeyHeight * _pianoKeyZoomRatio)) // 鋼琴按鍵可觀看的範圍內
        {
          Rectangle blackKey5 = GenerateBlackPianoKey(pitch - 10); // 產生一個黑色的鋼琴按鍵
          _blackKeyRectangles.Add(blackKey5); // 加入集合中
          Canvas.SetTop(blackKey5, posY13); // 配置在左上角
        }

        // One octave occupies 4*height0 + 3*height1. With the heights above, that is 80 + 45 = 125
        // pixels, after which the pitch drops by 12.
        posY1 = posY8 + height0; // 計算Y軸座標
        pitch -= 12; // 計算音名編號
      }
    }

    /// <summary>
    /// 更新鋼琴捲軸屏蔽狀態
    /// </summary>
    private void RefreshPianoKeyStatus()
    {
      // Recolors existing keys without rebuilding them, for example after the file or device
      // series changes.
      int minpitch = PitchUtility.SupportedMinPitchNumber;
      int maxpitch = PitchUtility.SupportedMaxPitchNumber;

      if (_icSeries == IcSeries.NX1)
      {
        minpitch = PitchUtility.Nx1SupportedMinPitchNumber;
        maxpitch = PitchUtility.Nx1SupportedMaxPitchNumber;
      }
      else if (_icSeries == IcSeries.NY5Plus)
      {
        var len = _projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;

        if (len.Type == ProjectType.Lite)
        {
          minpitch = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
          maxpitch = PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
        }
      }

      // With a file loaded, keys in range get their normal color and the others gray. With no
      // file, every key is grayed.
      if (_midFile != null) // 有音樂檔
      {
        foreach (Rectangle key in _whiteKeyRectangles) // 逐一取出白色的鋼琴按鍵
        {
          key.Stroke = Brushes.Black;
          int pitchNumber = Convert.ToInt32(key.Tag); // 音名編號

          if (minpitch <= pitchNumber && pitchNumber <= maxpitch)
          {
            key.Fill = Brushes.White;
          }
          else
          {
            key.Fill = Brushes.Gray;
          }
        }

        foreach (Rectangle key in _blackKeyRectangles) // 逐一取出黑色的鋼琴按鍵
        {
          key.Stroke = Brushes.Black;
          int pitchNumber = Convert.ToInt32(key.Tag); // 音名編號

          if (minpitch <= pitchNumber && pitchNumber <= maxpitch)
          {
            key.Fill = Brushes.Black;
          }
          else
          {
            key.Fill = Brushes.Gray;
          }
        }
      }
      else // 沒音樂檔
      {
        foreach (Rectangle key in _whiteKeyRectangles) // 逐一取出白色的鋼琴按鍵
        {
          key.Stroke = Brushes.Black;
          key.Fill = Brushes.Gray;
        }

        foreach (Rectangle key in _blackKeyRectangles) // 逐一取出黑色的鋼琴按鍵
        {
          key.Stroke = Brushes.Black;
          key.Fill = Brushes.Gray;
        }
      }

      // HaveMidi is raised here so bindings that depend on whether a file is loaded update
      // together with the key colors.
      RaisePropertyChanged("HaveMidi");
    }

    /// <summary>
    /// 執行鋼琴捲軸滑鼠滾輪事件
    /// </summary>
    /// <param name="e">事件參數</param>
    private void ExecuteMidiPianoRollMouseWheel(MouseWheelEventArgs e)
    {
      if (_midFile != null && _midFile.MidiDataBase != null) // 有檔案且是有意義的
      {
        // WPF reports 120 per wheel notch, and integer division drops smaller deltas. For example,
        // Delta 240 gives 2, and Delta 60 gives 0 and is ignored.
        int delta = e.Delta / 120; // 鼠標滾動量

        if (delta != 0) // 有滾動
        {
          // A wheel-up (positive delta) lowers the value. Value 0 is the top of the roll, so this
          // moves the view toward higher pitches. The result is clamped to 0..VScrollBarMaximum.
          double tmpV = _vScrollBarValue - delta; // 垂直捲軸位置

          if (tmpV < 0) // 測量值低於垂直捲軸的最小值
          {
            tmpV = 0;
          }
          else // 測量值在垂直捲軸的範圍之內
          {
            if (tmpV > VScrollBarMaximum) // 測量值高於垂直捲軸的最大值
            {
              tmpV = VScrollBarMaximum;
            }
          }

          VScrollBarValue = tmpV;
          // The start position must be updated before the three generators run, because they all
          // lay out from it.
          _pianoKeyStartPosition = VScrollBarValueToPosY(VScrollBarValue); // 設定鋼琴捲軸開始Y軸座標
          GeneratePianoRoll();
          GenerateMidiNoteViewerMidiNotes();
          GenerateMidiNoteViewerHGridLines();
        }
      }
    }

    /// <summary>
    /// 垂直捲軸位置換算Y軸座標
    /// </summary>
    /// <param name="vScrollBarValue">垂直捲軸位置</param>
    /// <returns>Y軸座標</returns>
    private double VScrollBarValueToPosY(double vScrollBarValue)
    {
      // Returns a zero or negative offset: the roll is shifted up by one key step per whole unit
      // of the scroll value.
      double posY = 0; // Y軸座標
      double height0 = _whiteKeyHeight1 * _pianoKeyZoomRatio; // C大調音階白色鋼琴按鍵的高度1
      height0 = (int)height0;
      double height2 = _blackKeyHeight * _pianoKeyZoomRatio; // C大調音階黑色鋼琴按鍵的高度
      height2 = (int)height2;
      Dictionary<int, double> dict = GetPianoKeyPosYDictionary();
      int integer = (int)vScrollBarValue; // 垂直捲軸整數部分
      // Only the whole part of the value is used, and note starts at its position within a 12-step
      // cycle.
      int note = (int)(vScrollBarValue % 12); // 音符

      // Each step subtracts the gap between adjacent dictionary entries and moves note down. After
      // note 0, the wrap step jumps to 11 and subtracts height0 - height2/2. For example, value 13
      // gives dict[1]-dict[0], then height0-height2/2, then eleven steps adding up to
      // dict[11]-dict[0].
      while (integer > 0) // 逐一計算Y軸座標
      {
        if (note - 1 >= 0)
        {
          posY -= dict[note] - dict[note - 1];
          note--;
        }
        else
        {
          note = 11;
          posY -= height0 - height2 / 2.0;
        }

        integer--;
      }

      dict.Clear();
      dict = null;
      return posY;
    }

    /// <summary>
    /// 刷新垂直捲軸的最大值
    /// </summary>
    private void RefreshVScrollBarMaximum()
    {
      // show is the visible span in scroll units: the viewer height over 12 times the zoom ratio.
      // For example, height 600 at zoom 1 gives 50. With a pitch span of 83, the maximum is 83 -
      // 50 + 2 = 35.
      double show = _midiNoteViewerSize.Height / (12 * _pianoKeyZoomRatio);
      VScrollBarMaximum = _pianoMaxPitch - _pianoMinPitch - show + 2;

      // A viewer taller than the whole keyboard would give a negative maximum, so it is floored at
      // 0.
      if (VScrollBarMaximum < 0)
      {
        VScrollBarMaximum = 0;
      }

      // The thumb size is proportional to show over the maximum. When there is nothing to scroll,
      // the thumb fills the whole track.
      VScrollBarViewportSize = _vScrollBarMaximum > 0 ? _vScrollBarSize.Height * (show / _vScrollBarMaximum) : _vScrollBarSize.Height;
    }

    /// <summary>
    /// 執行垂直捲軸大小改變事件
    /// </summary>
    /// <param name="e">事件參數</param>
    private void ExecuteVScrollBarSizeChanged(SizeChangedEventArgs e)
    {
      // The size is stored before RefreshVScrollBarMaximum reads it for the thumb size.
      _vScrollBarSize = e.NewSize;
      double show = _midiNoteViewerSize.Height / (12 * _pianoKeyZoomRatio);
      RefreshVScrollBarMaximum();

      // This limit is pitch span minus show, truncated to int, which is 2 below the maximum set
      // just above. Only values past it are pulled back and the roll rebuilt.
      if (VScrollBarValue > (_pianoMaxPitch - _pianoMinPitch - show)) // 垂直捲軸的值超過最大值
      {
        VScrollBarValue = (int)(_pianoMaxPitch - _pianoMinPitch - show);
        _pianoKeyStartPosition = VScrollBarValueToPosY(VScrollBarValue); // 設定鋼琴捲軸開始Y軸座標
        GeneratePianoRoll();
      }
    }

    /// <summary>
    /// 執行垂直捲軸捲軸方法
    /// </summary>
    /// <param name="e">事件參數</param>
    private void ExecuteVScrollBarScroll(System.Windows.Controls.Primitives.ScrollEventArgs e)
    {
      // Truncated because VScrollBarValueToPosY steps through whole keys only.
      VScrollBarValue = (int)e.NewValue;
      _pianoKeyStartPosition = VScrollBarValueToPosY(VScrollBarValue); // 設定鋼琴捲軸開始Y軸座標
      GeneratePianoRoll();
      GenerateMidiNoteViewerMidiNotes();
      GenerateMidiNoteViewerHGridLines();
    }
    #endregion
    #region 演奏設計區相關方法
    /// <summary>
    /// 產生水平捲軸的最大值
    /// </summary>
    private long GenerateHScrollBarMaxValue()
    {
      long maxValue = 0;

      if (_midFile != null && _midFile.MidiDataBase != null) // 有MIDI檔案且檔案有意義
      {
        // The end tick is rounded back to the start of its measure and then moved forward by one
        // full measure. For example, in 4/4 with 480 ticks per beat, EndTick 8740 falls at measure
        // 5, beat 3, tick 100, giving 8740 - 100 - 960 + 1920 = 9600.
        maxValue = _midFile.MidiDataBase.EndTick; // MIDI檔案結束滴答數
        ChangeSignatureEvent changeSignature = GetChangeSignatureEvent(maxValue); // 切換拍號事件
        MidiLocation location = _midFile.MidiDataBase.TickToLocation(maxValue); // 計算MIDI檔案的演奏位置
        maxValue = maxValue - location.Tick - (location.Beat - 1) * changeSignature.TickPerBeat + changeSignature.BeatPerMeasure * changeSignature.TickPerBeat;
      }
      else
      {
        maxValue = 480 * 4 * 10; // 無MIDI檔案：預設每四分音符480滴答，十個4/4小節
      }

      return maxValue;
    }

    /// <summary>
    /// 執行水平捲軸大小改變事件
    /// </summary>
    /// <param name="e">事件參數</param>
    private void ExecuteHScrollBarSizeChanged(SizeChangedEventArgs e)
    {
      // The size is only stored here. The regenerators that follow read the viewer size and
      // _startTicks, not this value.
      _hScrollBarSize = e.NewSize;
      // 更新水平標尺內容
      GenerateHRulerContent();
      GenerateMidiNoteViewerMidiNotes();
      GenerateMidiNoteViewerVGridLines(); // 設計區的垂直格線
    }

    /// <summary>
    /// 執行水平捲軸捲軸事件
    /// </summary>
    /// <param name="e">事件參數</param>
    private void ExecuteHScrollBarScroll(System.Windows.Controls.Primitives.ScrollEventArgs e)
    {
      // _startTicks is the tick at the left edge of the ruler. Both conversion methods below
      // depend on it, so it must be set before regenerating.
      _startTicks = (long)e.NewValue;
      HScrollBarValue = _startTicks;
      // 更新水平標尺內容
      GenerateHRulerContent();
      GenerateMidiNoteViewerMidiNotes();
      GenerateMidiNoteViewerVGridLines(); // 設計區的垂直格線
    }
    #endregion
    #region 水平標尺與控制標記區兩者共用
    /// <summary>
    /// 水平標尺刻度轉換到水平標尺座標
    /// </summary>
    /// <param name="tick">水平標尺刻度</param>
    /// <returns>水平標尺座標</returns>
    private double HRulerTickToPosX(long tick)
    {
      // Linear mapping with the left margin. For example, _startTicks 1920, 0.05 pixels per tick
      // and margin 10 map tick 3840 to 96 + 10 = 106.
      return (tick - _startTicks) * _hRulerPixelsPerTick + _hRulerMarginLeft;
    }

    /// <summary>
    /// 水平標尺座標轉換到水平標尺刻度
    /// </summary>
    /// <param name="posX">水平標尺座標</param>
    /// <returns>水平標尺刻度</returns>
    private long HRulerPosXToTick(double posX)
    {
      // Inverse of HRulerTickToPosX. The cast truncates toward zero, so a position between ticks
      // maps to a neighbouring whole tick. Points left of the margin give ticks before
      // _startTicks.
      return (long)((posX - _hRulerMarginLeft) / _hRulerPixelsPerTick) + _startTicks;
    }
    #endregion
    #region 水平標尺相關方法
    /// <summary>
    /// 產生水平標尺的刻度
    /// </summary>
    private void GenerateHRulerScale()
    {
      // Rebuilt on every scroll or resize. With no file, or a scale unit other than MBT, the ruler
      // is left empty.
      _hRulerScaleLines.Clear();
      _hRulerScaleTextBlocks.Clear();

      if (_midFile != null && _midFile.MidiDataBase != null) // 有MIDI檔案且檔案有意義
      {
        MidScaleUnit unit = _hRulerScaleUnit;

        if (unit == MidScaleUnit.MBT) // 小節、拍號、刻度位置
        {
          MidiLocation location = _midFile.MidiDataBase.TickToLocation(_startTicks); // 計算MIDI檔案的演奏位置
          int measure = location.Measure; // 小節
          ChangeSignatureEvent tmpChangeSignature = GetChangeSignatureEvent(_startTicks); // 拍號
          // Steps back from _startTicks to the start of its measure, so the first measure line may
          // sit left of the visible area.
          long tick = _startTicks - location.Tick - (location.Beat - 1) * tmpChangeSignature.TickPerBeat; // 計算刻度的整數值
          double posX = HRulerTickToPosX(tick); // 計算水平標尺座標

          // Each pass draws one measure line (12 px, top 23) with its number, then beat lines (8
          // px, top 27). It advances by one measure until past the viewer width. A measure length
          // of zero would keep posX from growing.
          while (posX <= _midiNoteViewerSize.Width)
          {
            Line scaleLine = new Line();
            scaleLine.X1 = 0.0;
            scaleLine.Y1 = 0.0;
            scaleLine.X2 = 0.0;
            scaleLine.Y2 = 12.0;
            scaleLine.Stroke = Brushes.Black;
            scaleLine.StrokeThickness = 1.0;
            _hRulerScaleLines.Add(scaleLine); // 加入集合中
            Canvas.SetLeft(scaleLine, posX); // 配置在左上角
            Canvas.SetTop(scaleLine, 23.0);

            TextBlock scaleTextBlock = new TextBlock();
            scaleTextBlock.Foreground = Brushes.Black;
            scaleTextBlock.Text = measure.ToString();
            _hRulerScaleTextBlocks.Add(scaleTextBlock); // 加入集合中
            Canvas.SetLeft(scaleTextBlock, posX + 2); // 配置在左上角
            Canvas.SetTop(scaleTextBlock, 20.0);

            // The signature is read again at every measure start, so a change in beats per measure
            // or ticks per beat takes effect from the measure where it applies.
            ChangeSignatureEvent changeSignature = GetChangeSignatureEvent(tick); // 切換拍號事件

            for (int beat = 1; beat < changeSignature.BeatPerMeasure; beat++) // 逐一計算每一拍
            {
              // Beat lines left of 0 are skipped, and the first one past the right edge ends the
              // beat loop early.
              double posXTmp = posX + beat * TickToWidth(changeSignature.TickPerBeat); // 計算水平標尺座標

              if (posXTmp >= 0 && posXTmp <= _midiNoteViewerSize.Width) // 刻度可觀看的範圍內
              {
                Line scaleLine2 = new Line();
                scaleLine2.X1 = 0.0;
                scaleLine2.Y1 = 0.0;
                scaleLine2.X2 = 0.0;
                scaleLine2.Y2 = 8.0;
                scaleLine2.Stroke = Brushes.Black;
                scaleLine2.StrokeThickness = 1.0;
                _hRulerScaleLines.Add(scaleLine2); // 加入集合中
                Canvas.SetLeft(scaleLine2, posXTmp); // 配置在左上角
                Canvas.SetTop(scaleLine2, 27.0);
              }
              else if (posXTmp > _midiNoteViewerSize.Width)
              {
                break;
              }
            }

            posX += TickToWidth(changeSignature.BeatPerMeasure * changeSignature.TickPerBeat);
            tick += changeSignature.BeatPerMeasure * changeSignature.TickPerBeat;
            measure++;
          }
        }
      }

      RaisePropertyChanged("HRulerScaleLines"); // 屬性已經變更
      RaisePropertyChanged("HRulerScaleTextBlocks"); // 屬性已經變更
    }
    #endregion
    #region 標尺和控制標記區共用
    /// <summary>
    /// 產生標記的三角
    /// </summary>
    /// <param name="marker">標記設定</param>
    /// <returns>標記的三角</returns>
    private Polygon GenerateMarkerPolygon(MidMarker marker)
    {
      // A downward-pointing triangle whose apex (0, 16) sits exactly at the Canvas.Left position.
      // The base is 12 px wide at y 10.
      Polygon polygon = new Polygon();
      polygon.Points.Add(new System.Windows.Point(0.0, 16.0));
      polygon.Points.Add(new System.Windows.Point(-6.0, 10.0));
      polygon.Points.Add(new System.Windows.Point(6.0, 10.0));
      polygon.StrokeThickness = 1.0;

      // Without a marker, Stroke and Fill stay unset and no tooltip is added.
      if (marker != null) // 標記設定有意義
      {
        SolidColorBrush brush = new SolidColorBrush(marker.Color);
        polygon.Stroke = brush;
        polygon.Fill = brush;
        polygon.ToolTip = marker.Text;
      }

      return polygon;
    }
    #endregion
    #region 水平標尺和編輯標記區共用
    /// <summary>
    /// 產生編輯標記區的游標線
    /// </summary>
    private void GenerateEditMarkerAreaCursorLine()
    {
      if (_midFile != null && _midFile.MidiDataBase != null) // 有MIDI檔案且檔案有意義
      {
        // The cursor is shown only while its tick maps inside the viewer width. Otherwise it is
        // hidden and its position reset to 0.
        double posX = HRulerTickToPosX(_cursorLineTicks); // 水平標尺座標

        if (0.0 <= posX && posX <= _midiNoteViewerSize.Width) // 遊標線可觀看的範圍內
        {
          _cursorLinePosX = posX;
          _cursorLineIsVisible = true;
        }
        else // 遊標線可觀看的範圍外
        {
          _cursorLinePosX = 0;
          _cursorLineIsVisible = false;
        }
      }
      else // 沒MIDI檔案或檔案沒意義
      {
        _cursorLinePosX = 0;
        _cursorLineIsVisible = false;
      }

      RaisePropertyChanged("CursorLinePosX"); // 屬性已被修改
      RaisePropertyChanged("CursorLineHeight"); // 屬性已被修改
      RaisePropertyChanged("CursorLineIsVisible"); // 屬性已被修改
    }
    #endregion
    #region 水平標尺相關方法
    /// <summary>
    /// 刷新水平標尺內容
    /// </summary>
    private void GenerateHRulerContent()
    {
      // All three parts read _startTicks and the viewer width, so they are called together
      // whenever either changes.
      GenerateHRulerScale();
      GenerateMidiMarkers();
      GenerateEditMarkerAreaCursorLine();
    }

    /// <summary>
    /// 水平標尺大小改變事件
    /// </summary>
    /// <param name="e">事件參數</param>
    private void ExecuteHRulerSizeChanged(SizeChangedEventArgs e)
    {
      _hRulerSize = e.NewSize;
      RaisePropertyChanged("HRulerWidth"); // 水平標尺的寬度已經被修改
    }

    /// <summary>
    /// 執行水平標尺滑鼠進入事件方法
    /// </summary>
    /// <param name="e">事件參數</param>
    private void ExecuteHRulerMouseEnter(MouseEventArgs e)
    {
      // Only a UserControl source is focused, and only if it does not already have focus.
      if (e.Source is UserControl)
      {
        UserControl userControl = e.Source as UserControl;

        if (!userControl.IsFocused)
        {
          userControl.Focus();
        }
      }
    }
    /// <summary>
    /// 是否已加入此引索值的記號
    /// </summary>
    /// <param name="text">文字內容</param>
    /// <param name="tick">滴答數</param>
    /// <returns></returns>
    private bool MarkRepeated(string text, long tick)
    {
      // Reports whether an existing marker event sits at exactly this tick with a generated number
      // equal to text. It stops at the first match and is false when no file is loaded.
      bool result = false;

      if (_midFile != null && _midFile.MidiDataBase != null)
      {
        foreach (TextEvent item in _midFile.MidiDataBase.MarkerEvents)
        {
          if (GenerateMarkerNumber(item.Text) == text && item.AbsoluteTime == tick)
          {
            result = true;
            break;
          }
        }
      }

      return result;
    }
    #endregion
    #region 控制標記相關方法
    /// <summary>
    /// 產生MIDI檔案軌道播放區塊設定標記
    /// </summary>
    private void GenerateMidiMarkers()
    {
      // Triangles, labels and dashed lines are rebuilt together, so they always match the same set
      // of visible markers.
      _midiMarkerPolygons.Clear();
      _midiMarkerTextBlocks.Clear();
      _markerLines.Clear();

      if (_midFile != null) // 有MIDI檔案且檔案有意義
      {
        foreach (MidMarker marker in _midFile.MidiMarkers) // 逐一取出所有演奏區塊的設定標記
        {
          double posX = HRulerTickToPosX(marker.AbsoluteTime); // 計算水平標尺座標

          // Markers outside the viewer width get no triangle, dashed line or label.
          if (0.0 <= posX && posX <= _midiNoteViewerSize.Width) // 設定標記可觀看的範圍內
          {
            Polygon polygon = GenerateMarkerPolygon(marker); // 產生標記的三角
            polygon.Tag = marker;
            _midiMarkerPolygons.Add(polygon); // 加入集合中
            Canvas.SetLeft(polygon, posX); // 配置在左上角
            Canvas.SetTop(polygon, 2);

            Line lineMarker = new Line();
            lineMarker.Stroke = new SolidColorBrush(marker.Color);
            lineMarker.X1 = 0;
            lineMarker.Y1 = 0;
            lineMarker.X2 = 0;
            // The dashed line (4 on, 2 off) is as tall as the cursor line and starts at y 16,
            // where the triangle's apex ends.
            lineMarker.Y2 = _cursorLineHeight;
            lineMarker.StrokeDashArray = new DoubleCollection() {
        4,2
      };
            _markerLines.Add(lineMarker);
            // Its X comes from the note viewer's own tick mapping, not from the ruler position
            // used for the triangle.
            double x1 = MidiNoteViewerTickToPosX(marker.AbsoluteTime);
            Canvas.SetLeft(lineMarker, x1);
            Canvas.SetTop(lineMarker, 16);

            TextBlock text = new TextBlock();
            text.Text = marker.Text;
            text.Foreground = Brushes.Gray;
            _midiMarkerTextBlocks.Add(text);
            // The label is centered horizontally over the triangle and drawn slightly above the
            // ruler top.
            Size size = MeasureString(text);
            Canvas.SetLeft(text, posX - size.Width / 2);
            Canvas.SetTop(text, -3);
          }
        }
      }

      RaisePropertyChanged("MidiMarkerPolygons"); // 屬性已被修改
    }
    #endregion
  }
}
