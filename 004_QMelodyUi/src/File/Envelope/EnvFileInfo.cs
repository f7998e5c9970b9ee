/*
 * Envelope file contents: path, tempo, step, interval and the corner points, an empty list by
 * default.
 */
using System.Collections.Generic;
using System.Windows;

namespace QMelody.Ui.File.Envelope;

public class EnvFileInfo : IFileInfo
{
    public string FilePath { get; set; }

    public int Tempo { get; set; }

    public int Step { get; set; }

    public int Interval { get; set; }

    public List<Point> EnvelopeList { get; set; } = new List<Point>();
}
