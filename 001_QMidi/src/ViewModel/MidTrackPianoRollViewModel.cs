/*
 * Builds, in code, the WPF canvases of a piano-roll editor and exposes them as bindable
 * properties: a labelled keyboard, a note grid with demo notes, a bar ruler, a 0 % to 100 % scale
 * and an edit lane holding a sample curve. The constructor creates each canvas and fills it
 * through its Generate method, and each Generate method except GenerateGridLine and
 * GenerateDemoNote clears its own canvas first. The note grid canvas is shared:
 * GenerateNoteSequencerContent and RefreshContent clear it, so notes, the marker and the position
 * line must be added after that, which the constructor and RefreshContent both do in that order.
 * Horizontal spacing in grid, ruler, edit lane and notes all steps by _hRulerMajorScaleLength.
 * Right-clicking a note or the marker opens a modal properties window.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Q_Midi.View;
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
namespace Q_Midi.ViewModel
{
    /// <summary>
    /// This class contains properties that a View can data bind to.
    /// <para>
    /// Use the <strong>mvvminpc</strong> snippet to add bindable properties to this ViewModel.
    /// </para>
    /// <para>
    /// You can also use Blend to data bind with the tool's support.
    /// </para>
    /// <para>
    /// See http://www.galasoft.ch/mvvm
    /// </para>
    /// </summary>
    public class MidTrackPianoRollViewModel : ViewModelBase
    {

        #region - Fields -

        /// <summary>
        /// Each canvas is created once in the constructor and then only refilled; its Children are
        /// rebuilt by the matching Generate method.
        /// </summary>
        private Canvas _pianoRollCanvas;
        /// <summary>
        /// Holds grid lines, demo notes, the marker and the position line together; its Clip is
        /// widened 20 pixels above the top so the marker at Top -20 stays visible.
        /// </summary>
        private Canvas _noteSequencerCanvas;
        private Canvas _hRulerCanvas;
        private Canvas _actionVRulerCanvas;
        private Canvas _editActionCanvas;

        /// <summary>
        /// Created lazily by NoteSequencerSizeChangedCommand and reused on every later call.
        /// </summary>
        private RelayCommand<SizeChangedEventArgs> _noteSequencerSizeChanged;
        /// <summary>
        /// Rebuilds the clip from the new size, keeping the 20-pixel band above the canvas; for a
        /// new size of 600 by 400 the clip is (0, -20, 600, 420).
        /// </summary>
        private void ExecuteNoteSequencerSizeChanged(SizeChangedEventArgs e)
        {
            Rect rcAni = new Rect(0, -20, e.NewSize.Width, e.NewSize.Height + 20);
            _noteSequencerCanvas.Clip = new RectangleGeometry(rcAni);

            this.RaisePropertyChanged("NoteSequencerCanvas");
        }
        private List<MidTrack> _midTracks = new List<MidTrack>();

        /// <summary>
        /// Keyboard geometry: white keys are 18 or 24 pixels tall, so one 7-key octave is 4 × 18 +
        /// 3 × 24 = 144 pixels; black keys are 12 pixels tall and half as wide as a white key.
        /// </summary>
        private double _whiteKey1Height = 18.0;
        private double _whiteKey2Height = 24.0;
        private double _whiteKeyWidth = 90.0;
        private double _blackKeyHeight = 12.0;
        /// <summary>
        /// Width in pixels of one beat step; four steps make one ruler bar of 240 pixels, and the
        /// grid, ruler, edit lane and demo notes all step by it.
        /// </summary>
        private double _hRulerMajorScaleLength = 60;
        /// <summary>
        /// Kept in fields so RefreshContent can re-add the same marker and position line after
        /// clearing the note grid canvas.
        /// </summary>
        private Rectangle _marker;
        private Line _positionLine;
        /// <summary>
        /// Read only by GenerateDemoNote, so changing IsMultiTrack affects the notes only on the
        /// next GenerateDemoNote or RefreshContent.
        /// </summary>
        private bool _isMultiTrack = false; 

        #endregion 

        /// <summary>
        /// Initializes a new instance of the MidTrackPianoRollViewModel class.
        /// </summary>
        public MidTrackPianoRollViewModel()
        {
            #region - Create the PianoRoll content -
            // ClipToBounds keeps children drawn past the canvas edge from painting over
            // neighbouring controls.
            _pianoRollCanvas = new Canvas();
            _pianoRollCanvas.ClipToBounds = true;
            GeneratePianoRollContent();
            #endregion

            #region - Create the Roll content -
            _noteSequencerCanvas = new Canvas();

            // Fixed initial clip until the first size change runs ExecuteNoteSequencerSizeChanged.
            Rect rcAni = new Rect(0, -20, 574, 408);
            _noteSequencerCanvas.Clip = new RectangleGeometry(rcAni);
            // Clears the canvas and draws the grid, so it must run before the notes, marker and
            // position line below are added.
            GenerateNoteSequencerContent();
            #endregion

            #region - Create the HRuler content -
            _hRulerCanvas = new Canvas();
            _hRulerCanvas.ClipToBounds = true;
            GenerateHRulerContent();
            // Adds demo notes on top of the grid already drawn by GenerateNoteSequencerContent.
            GenerateDemoNote();
            // Orange 10 × 10 marker placed at x 200 inside the 20-pixel band above the grid that
            // the clip keeps visible.
            Rectangle hp = new Rectangle();
            hp.Fill = Brushes.Orange;
            hp.Stroke = Brushes.OrangeRed;
            hp.StrokeThickness = 1;
            hp.Width = 10;
            hp.Height = 10;
            // Right-click opens the marker properties dialog through marker_MouseRightButtonDown.
            hp.MouseRightButtonDown += marker_MouseRightButtonDown;
            _noteSequencerCanvas.Children.Add(hp);
            _marker = hp;
            Canvas.SetLeft(hp, 200);
            Canvas.SetTop(hp, -20);

            // Red position line drawn at the same x of 200 as the marker.
            Line l = new Line();
            l.Stroke = Brushes.Red;
            l.StrokeThickness = 1;
            l.X1 = 0;
            l.Y1 = 0;
            l.X2 = 0;
            l.Y1 = 1000;
            _noteSequencerCanvas.Children.Add(l);
            _positionLine = l;
            Canvas.SetLeft(l, 200);
            Canvas.SetTop(l, -20);

            this.RaisePropertyChanged("NoteSequencerCanvas");
            #endregion

            #region - Create the vRuler content -
            _actionVRulerCanvas = new Canvas();
            _actionVRulerCanvas.ClipToBounds = true;
            GenerateVRulerContent();
            #endregion

            #region - Create the action content -
            _editActionCanvas = new Canvas();
            _editActionCanvas.ClipToBounds = true;
            GenerateEditActionContent();
            #endregion
        }

        /// <summary>
        /// Opens the marker dialog modally with a new MidMarkPropertiesViewModel each time, so it
        /// always shows that model's defaults; nothing is read back after the dialog closes.
        /// </summary>
        void marker_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MidMarkPropertiesWindow win1 = new MidMarkPropertiesWindow();
            MidMarkPropertiesViewModel model = new MidMarkPropertiesViewModel();

            win1.DataContext = model;
            win1.ShowDialog();
        }

        /// <summary>
        /// Draws 8 octaves of 7 white keys (56 in all) from top to bottom, adds a black key for 5
        /// of the 7 positions, and tags each key with a note number, so Tags run from 24 to 119 (96
        /// keys, 12 per octave).
        /// </summary>
        public void GeneratePianoRollContent()
        {
            _pianoRollCanvas.Children.Clear();

            // Starts at 1 so the first key's top border is not cut by the canvas clip.
            double top = 1.0;
            int noteNumber = 24;

            // Per octave the Tags run, for example in the first octave: j=0 white 24; j=1 black
            // 25, white 26; j=2 black 27, white 28; j=3 white 29; j=4 black 30, white 31; j=5
            // black 32, white 33; j=6 black 34, white 35.
            for (int i = 0; i < 8; i++)
            {
                for (int j = 0; j < 7; j++)
                {
                    Rectangle whiteKey = new Rectangle() { Width = _whiteKeyWidth
                        , Height = _whiteKey1Height, Fill = Brushes.White
                        , StrokeThickness = 1, Stroke = Brushes.Gray
                        , RadiusX = 2, RadiusY = 2 };
                    // The keys at positions 1, 4 and 5 are 24 pixels tall, the rest 18, which
                    // gives the 144-pixel octave height.
                    if (j == 1 || j == 4 || j == 5)
                        whiteKey.Height = _whiteKey2Height;

                    _pianoRollCanvas.Children.Add(whiteKey);
                    Canvas.SetTop(whiteKey, top);

                    // Only the first key of each octave gets a text label, taken from PitchTable
                    // for that key's note number (24, 36, 48 and so on).
                    if (j == 0)
                    {
                        TextBlock txt = new TextBlock();

                        txt.Text = Converters.PitchTable.GetPitchStringByIntFromExtendPitchTable(noteNumber);
                        _pianoRollCanvas.Children.Add(txt);

                        // The label for note 60 is coloured red; that is the fourth octave, i = 3.
                        if (noteNumber == 60)
                            txt.Foreground = Brushes.Red;

                        Canvas.SetLeft(txt, 4);
                        Canvas.SetTop(txt, top + 1);
                    }

                    // At these positions the black key takes the current number and the white key
                    // the next one, so each step consumes two numbers; the other two positions
                    // consume one, for 5 × 2 + 2 = 12 per octave.
                    if ((j == 1) || (j == 2) || (j == 4) || (j == 5) || (j == 6))
                    {
                        Rectangle blackKey = new Rectangle() { Width = whiteKey.Width / 2
                            , Height = _blackKeyHeight, Fill = Brushes.Black
                            , StrokeThickness = 1, Stroke = Brushes.Black
                            , RadiusX = 2, RadiusY = 2 };

                        blackKey.Tag = noteNumber;
                        noteNumber++;

                        whiteKey.Tag = noteNumber;
                        noteNumber++;

                        _pianoRollCanvas.Children.Add(blackKey);
                        // Centres the black key on the top edge of this white key and right-aligns
                        // it, so it overlaps the key above.
                        Canvas.SetTop(blackKey, top - blackKey.Height / 2);
                        Canvas.SetRight(blackKey, 0);
                    }
                    else
                    {
                        whiteKey.Tag = noteNumber;
                        noteNumber++;
                    }
                    // Advances by this key's own height (18 or 24), so the next key starts where
                    // this one ends.
                    top += whiteKey.Height;
                }
            }

            this.RaisePropertyChanged("PianoRollCanvas");
        }


        public void GenerateGridLine()
        {
            double top = 1.0;
            for (int i = 0; i < 8; i++)
            {
                for (int j = 0; j < 12; j++ )
                {
                    Line hLine = new Line();

                    // Only the very first horizontal line is light gray; all the others are green.
                    if (i == 0 && j == 0)
                        hLine.Stroke = Brushes.LightGray;
                    else
                        hLine.Stroke = Brushes.Green;

                    hLine.StrokeThickness = 1;
                    hLine.X1 = 0;
                    hLine.Y1 = 0;
                    hLine.X2 = 1700;
                    hLine.Y2 = 0;
                    _noteSequencerCanvas.Children.Add(hLine);
                    Canvas.SetTop(hLine, top);
                    top += _blackKeyHeight;

                }

            }
            // The while test runs once per bar of 4 lines, so bars start at 4, 244, 484 … up to
            // 1924; that is 9 bars and 36 lines, the last at x 2104.
            double left = 4.0;
            while (left <= 2000)
            {
                for (int k = 1; k <= 4; k++)
                {
                    Line vLine = new Line();
                    // The first line of each bar is blue to mark the bar start; the other three
                    // beats are green.
                    if (k == 1)
                        vLine.Stroke = Brushes.Blue;
                    else
                        vLine.Stroke = Brushes.Green;
                    vLine.StrokeThickness = 1;
                    vLine.X1 = 0;
                    vLine.Y1 = 0;
                    vLine.X2 = 0;
                    vLine.Y2 = 1000;
                    _noteSequencerCanvas.Children.Add(vLine);
                    Canvas.SetLeft(vLine, left);
                    left += _hRulerMajorScaleLength;

                }
            }
        }

        /// <summary>
        /// Clears the shared note grid canvas and redraws only the grid; notes, marker and position
        /// line are removed by the Clear and must be added again by the caller.
        /// </summary>
        public void GenerateNoteSequencerContent()
        {
            _noteSequencerCanvas.Children.Clear();

            GenerateGridLine();

            this.RaisePropertyChanged("NoteSequencerCanvas");
        }

        /// <summary>
        /// Draws 10 numbered bars, each with 4 tick marks 60 pixels apart starting at x 3, so bar n
        /// begins at 3 + (n - 1) × 240; for example bar 3 begins at 483.
        /// </summary>
        public void GenerateHRulerContent()
        {
            _hRulerCanvas.Children.Clear();

            double left = 3;
            for (int i = 1; i <= 10; i++)
            {
                TextBlock txt = new TextBlock();
                // The bar number is placed 2 pixels right of the bar's first tick and anchored to
                // the bottom of the canvas.
                txt.Text = i.ToString();
                Canvas.SetLeft(txt, left + 2);
                Canvas.SetBottom(txt, -1);

                _hRulerCanvas.Children.Add(txt);

                for (int j = 0; j < 4; j++)
                {
                    Line l = new Line();
                    l.Stroke = Brushes.Black;
                    l.StrokeThickness = 1;
                    // Each tick is a vertical stroke from y 20 up to y 14.
                    l.X1 = left;
                    l.Y1 = 20;
                    l.X2 = left;
                    l.Y2 = 14;
                    _hRulerCanvas.Children.Add(l);

                    left += _hRulerMajorScaleLength;
                }
            }
            this.RaisePropertyChanged("HRulerCanvas");
        }

        /// <summary>
        /// Draws the scale for the edit lane: a 6-pixel tick with a "100 %" label at the top and
        /// another with "0 %" at the bottom, both right-aligned.
        /// </summary>
        public void GenerateVRulerContent()
        {
            _actionVRulerCanvas.Children.Clear();

            Line line = new Line();
            line.Stroke = Brushes.Black;
            line.X1 = 0;
            line.Y1 = 0;
            line.X2 = 6;
            line.Y2 = 0;
            _actionVRulerCanvas.Children.Add(line);
            Canvas.SetRight(line, 0);
            Canvas.SetTop(line, 6);

            TextBlock txt = new TextBlock();
            txt.Text = "100 %";

            _actionVRulerCanvas.Children.Add(txt);
            Canvas.SetRight(txt, 8);
            Canvas.SetTop(txt, 0);

            Line line1 = new Line();
            line1.Stroke = Brushes.Black;
            line1.X1 = 0;
            line1.Y1 = 0;
            line1.X2 = 6;
            line1.Y2 = 0;
            _actionVRulerCanvas.Children.Add(line1);
            Canvas.SetRight(line1, 0);
            Canvas.SetBottom(line1, 6);

            TextBlock txt1 = new TextBlock();
            txt1.Text = "0 %";

            _actionVRulerCanvas.Children.Add(txt1);
            Canvas.SetRight(txt1, 8);
            Canvas.SetBottom(txt1, 0);

            this.RaisePropertyChanged("ActionVRulerContent");
        }

        public void GenerateEditActionContent()
        {
            _editActionCanvas.Children.Clear();

            Line line = new Line();
            line.Stroke = Brushes.Gray;
            line.X1 = 0;
            line.Y1 = 0;
            line.X2 = 1800;
            line.Y2 = 0;
            _editActionCanvas.Children.Add(line);
            Canvas.SetTop(line, 7);

            Line line1 = new Line();
            line1.Stroke = Brushes.Gray;
            line1.X1 = 0;
            line1.Y1 = 0;
            line1.X2 = 1800;
            line1.Y2 = 0;
            _editActionCanvas.Children.Add(line1);
            Canvas.SetBottom(line1, 7);

            // Same bar layout as in GenerateGridLine: 9 bars of 4 lines starting at x 4.
            double left = 4.0;
            while (left <= 2000)
            {
                for (int k = 1; k <= 4; k++)
                {
                    Line vLine = new Line();
                    if (k == 1)
                        vLine.Stroke = Brushes.Blue;
                    else
                        vLine.Stroke = Brushes.Green;
                    vLine.StrokeThickness = 1;
                    vLine.X1 = 0;
                    vLine.Y1 = 0;
                    vLine.X2 = 0;
                    vLine.Y2 = 1000;
                    _editActionCanvas.Children.Add(vLine);
                    Canvas.SetLeft(vLine, left);
                    left += _hRulerMajorScaleLength;

                }
            }

            // Points use negative Y so the shape rises above its origin, which sits on the bottom
            // guide line; X values are multiples of the beat step, so 0.7 × 60 = 42 and 5.5 × 60 =
            // 330.
            Polyline polyline = new Polyline();
            polyline.Stroke = Brushes.Blue;
            polyline.StrokeThickness = 1;
            polyline.StrokeMiterLimit = 1;
            polyline.Points.Add(new Point(0, 0));
            // First segment is a ramp up to 80 pixels and a drop straight back to the baseline at
            // x 42.
            polyline.Points.Add(new Point(_hRulerMajorScaleLength * 0.7f, -80));
            polyline.Points.Add(new Point(_hRulerMajorScaleLength * 0.7f, 0));

            polyline.Points.Add(new Point(_hRulerMajorScaleLength * (1.2f), 0));
            polyline.Points.Add(new Point(_hRulerMajorScaleLength * (1.2f), -60));
            polyline.Points.Add(new Point(_hRulerMajorScaleLength * (1.7f), 0));

            polyline.Points.Add(new Point(_hRulerMajorScaleLength * (2.3f), 0));
            polyline.Points.Add(new Point(_hRulerMajorScaleLength * (2.3f), -20));
            polyline.Points.Add(new Point(_hRulerMajorScaleLength * (2.8f), -20));
            polyline.Points.Add(new Point(_hRulerMajorScaleLength * (2.8f), 0));

            polyline.Points.Add(new Point(_hRulerMajorScaleLength * (3.3f), 0));

            polyline.Points.Add(new Point(_hRulerMajorScaleLength * (3.3f), -60));
            polyline.Points.Add(new Point(_hRulerMajorScaleLength * (3.8f), -60));

            polyline.Points.Add(new Point(_hRulerMajorScaleLength * (3.8f), 0));
            polyline.Points.Add(new Point(_hRulerMajorScaleLength * (4.3f), 0));
            polyline.Points.Add(new Point(_hRulerMajorScaleLength * (4.3f), -40));
            polyline.Points.Add(new Point(_hRulerMajorScaleLength * (4.8f), -40));

            polyline.Points.Add(new Point(_hRulerMajorScaleLength * (4.8f), 0));
            polyline.Points.Add(new Point(_hRulerMajorScaleLength * (5.5), 0));

            _editActionCanvas.Children.Add(polyline);
            Canvas.SetLeft(polyline, 4);
            Canvas.SetBottom(polyline, 7);

            // A single cubic Bezier from (0, 0) to (360, -80) with control points (0, -40) and
            // (120, 0), placed where the polyline's points end.
            Path path1 = new Path();
            path1.Stroke = Brushes.Blue;
            path1.StrokeThickness = 1;
            PathGeometry geometry1 = new PathGeometry();
            PathFigure figure1 = new PathFigure();
            figure1.StartPoint = new Point(0, 0);
            BezierSegment b1 = new BezierSegment(new Point(0, -40), new Point(120, 0), new Point(360, -80), true);
            figure1.Segments.Add(b1);
            geometry1.Figures.Add(figure1);
            path1.Data = geometry1;

            _editActionCanvas.Children.Add(path1);
            // 5.5 × 60 = 330, the same x as the polyline's last point.
            Canvas.SetLeft(path1, _hRulerMajorScaleLength * 5.5);
            Canvas.SetBottom(path1, 7);

            this.RaisePropertyChanged("EditActionContent");
        }
        /// <summary>
        /// Adds demo notes to the note grid without clearing it: one note per beat step from x 4
        /// while x ≤ 2000, giving 34 notes at 4, 64 … 1984, each 58 × 10 pixels and inset by 1
        /// pixel.
        /// </summary>
        public void GenerateDemoNote()
        {
            double left = 4.0;
            Random rdm = new Random();

            while (left <= 2000)
            {
                Rectangle rec = new Rectangle();
                rec.Fill = Brushes.Pink;
                rec.Stroke = Brushes.Red;
                rec.StrokeThickness = 1;
                rec.Width = _hRulerMajorScaleLength - 2;
                rec.Height = _blackKeyHeight - 2;
                rec.RadiusX = 3;
                rec.RadiusY = 3;
                // Only the pink notes get the right-click handler; the light-blue second-track
                // notes below do not.
                rec.MouseRightButtonDown += new MouseButtonEventHandler(rec_MouseRightButtonDown);
                _noteSequencerCanvas.Children.Add(rec);
                Canvas.SetLeft(rec, left + 1);

                // Random.Next(1, 20) returns 1 to 19, so the note top lies on a 12-pixel row
                // between 14 and 230; for example 5 gives 5 × 12 + 2 = 62.
                double top = rdm.Next(1, 20) * _blackKeyHeight + 2.0;
                Canvas.SetTop(rec, top);

                // In multi-track mode each step gets a second, light-blue note at the same x on
                // its own random row.
                if (_isMultiTrack)
                {
                    Rectangle rec1 = new Rectangle();
                    rec1.Fill = Brushes.LightBlue;
                    rec1.Stroke = Brushes.Blue;
                    rec1.StrokeThickness = 1;
                    rec1.Width = _hRulerMajorScaleLength - 2;
                    rec1.Height = _blackKeyHeight - 2;
                    rec1.RadiusX = 3;
                    rec1.RadiusY = 3;
                    _noteSequencerCanvas.Children.Add(rec1);
                    Canvas.SetLeft(rec1, left + 1);
                    double top1 = rdm.Next(1, 20) * _blackKeyHeight + 2.0;
                    Canvas.SetTop(rec1, top1);
                }
                left += _hRulerMajorScaleLength;
            }
        }

        /// <summary>
        /// Opens the note dialog modally with a new NotePropertyViewModel, so no data from the
        /// clicked note is passed in.
        /// </summary>
        void rec_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            NotePropertyWindow win1 = new NotePropertyWindow();
            NotePropertyViewModel model = new NotePropertyViewModel();

            win1.DataContext = model;
            win1.ShowDialog();
        }

        /// <summary>
        /// Redraws the note grid: the Clear removes everything including marker and position line,
        /// so after the new grid and new random notes it re-adds the same two elements, which keep
        /// their earlier Left and Top.
        /// </summary>
        public void RefreshContent()
        {
            _noteSequencerCanvas.Children.Clear();

            GenerateGridLine();

            GenerateDemoNote();

            _noteSequencerCanvas.Children.Add(_marker);
            _noteSequencerCanvas.Children.Add(_positionLine);
        }

        /// <summary>
        /// The setter replaces the list without raising PropertyChanged.
        /// </summary>
        public List<MidTrack> MidTracks
        {
            get { return _midTracks; }
            set
            {
                _midTracks = value;
            }
        }

        /// <summary>
        /// Raises IsMultiTrack only on a real change; the notes are not redrawn here.
        /// </summary>
        public bool IsMultiTrack
        {
            get { return _isMultiTrack; }
            set
            {
                if (_isMultiTrack == value) return;

                _isMultiTrack = value;
                this.RaisePropertyChanged("IsMultiTrack");
            }
        }
        /// <summary>
        /// The canvas properties are bound by the view; the Generate methods raise their names
        /// after refilling, and "ActionVRulerContent" and "EditActionContent" are the names raised
        /// for the two lane canvases.
        /// </summary>
        public Canvas PianoRollCanvas
        {
            get { return _pianoRollCanvas; }
            set
            {
                if (_pianoRollCanvas == value)
                    return;
                _pianoRollCanvas = value;
                this.RaisePropertyChanged("PianoRollCanvas");
            }
        }
        public Canvas NoteSequencerCanvas
        {
            get { return _noteSequencerCanvas; }
            set
            {
                if (_noteSequencerCanvas == value)
                    return;
                _noteSequencerCanvas = value;
                this.RaisePropertyChanged("NoteSequencerCanvas");
            }
        }
        public Canvas HRulerCanvas
        {
            get { return _hRulerCanvas; }
            set
            {
                if (_hRulerCanvas == value)
                    return;
                _hRulerCanvas = value;
                this.RaisePropertyChanged("HRulerCanvas");
            }
        }
        public Canvas ActionVRulerContent
        {
            get { return _actionVRulerCanvas; }
            set
            {
                if (_actionVRulerCanvas == value)
                    return;
                _actionVRulerCanvas = value;
                this.RaisePropertyChanged("ActionVRulerContent");
            }
        }
        
        public Canvas EditActionContent
        {
            get { return _editActionCanvas; }
            set
            {
                if (_editActionCanvas == value)
                    return;
                _editActionCanvas = value;
                this.RaisePropertyChanged("EditActionContent");
            }
        }

        /// <summary>
        /// Bound to the note grid's size changes; the command is created on first read and the same
        /// instance is returned afterwards.
        /// </summary>
        public RelayCommand<SizeChangedEventArgs> NoteSequencerSizeChangedCommand
        {
            get
            {
                return _noteSequencerSizeChanged
                    ?? (_noteSequencerSizeChanged = new RelayCommand<SizeChangedEventArgs>(ExecuteNoteSequencerSizeChanged));
            }
        }
    }
}
