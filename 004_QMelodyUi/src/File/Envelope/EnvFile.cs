/*
 * Saves and loads envelope files. Saving interpolates the corner points to one byte per integer X
 * (GetEnvArray), then resamples that to 256 slots over a length set by step and interval
 * (GetEnvIncludeData). It renders those slots as 32 dw text lines, then appends ';', the version,
 * the points, tempo, step and interval as length-prefixed strings. Loading skips the text up to
 * ';', rebuilds points and settings, and rescales the points when the stored interval is not 8.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace QMelody.Ui.File.Envelope;

public class EnvFile : IFile
{
    /// <summary>
    /// Formatted as V1.00 when written; ReadEnvFile accepts only that exact string.
    /// </summary>
    public System.Version Version { get; } = new System.Version(1, 0);

    /// <summary>
    /// ReadEnvFile's error text is captured locally and passed to message only when it returns
    /// null.
    /// </summary>
    public IFileInfo Read(Action<string> message, string path)
    {
        var envPath = path;
        var errorMessage = string.Empty;

        var envFileInfo = ReadEnvFile(msg => errorMessage = msg, envPath);

        if (envFileInfo != null)
        {
            return envFileInfo;
        }

        message.Invoke(errorMessage);

        return null;
    }

    /// <summary>
    /// Exceptions from writing, such as an unwritable path, reach message and become false instead
    /// of propagating.
    /// </summary>
    public bool Write(Action<string> message, IFileInfo fileInfo)
    {
        try
        {
            var version = Version;

            if (fileInfo is not EnvFileInfo)
            {
                message.Invoke("File Format error!");
                return false;
            }

            var envFileInfo = (EnvFileInfo)fileInfo;

            WriterEnvFile(envFileInfo, version);

            return true;
        }
        catch (Exception e)
        {
            message.Invoke(e.Message);
            return false;
        }
    }

    private void WriterEnvFile(EnvFileInfo fileInfo, System.Version fileVersion)
    {
        var envFileInfo = fileInfo;
        var version = fileVersion;

        var envelopeList = envFileInfo.EnvelopeList;

        try
        {
            // convert envelope node list to enveloper byte list
            var envList = GetEnvArray(envelopeList);

            // base on the step and interval to pick out data to total data counter witch is 256 and the last counter is 255
            var envByteArray = GetEnvIncludeData(envList, envFileInfo.Step, envFileInfo.Interval);

            var envInclude = GetEnvelopeIncludeDataToString(envByteArray);

            var envByteList = ConvertEnvStringToByte(envInclude);

            // Minor is padded to two digits, so 1.0 gives V1.00.
            var versionStr = $"V{version.Major}.{version.Minor:00}";

            // FileMode.Create truncates any existing file; after the raw text bytes and ';',
            // BinaryWriter writes length-prefixed strings in exactly the order ReadEnvFile parses
            // them.
            using (var binaryWriter =
                   new BinaryWriter(new FileStream(envFileInfo.FilePath, FileMode.Create, FileAccess.Write)))
            {
                binaryWriter.Write(envByteList.ToArray());
                binaryWriter.Write(';');
                binaryWriter.Write(versionStr);
                binaryWriter.Write(envelopeList.Count.ToString());

                foreach (var point in envelopeList)
                {
                    binaryWriter.Write(((int)point.X).ToString());
                    binaryWriter.Write(((int)point.Y).ToString());
                }

                binaryWriter.Write(envFileInfo.Tempo.ToString());
                binaryWriter.Write(envFileInfo.Step.ToString());
                binaryWriter.Write(envFileInfo.Interval.ToString());
            }
        }
        catch (Exception e)
        {
            var s = e.Message;

            throw;
        }
    }

    /// <summary>
    /// Each char becomes one byte; the generated text is plain ASCII, so no information is lost.
    /// </summary>
    private List<byte> ConvertEnvStringToByte(string envDataString)
    {
        var envByteList = new List<byte>();
        var envString = envDataString;

        foreach (var c in envString)
        {
            envByteList.Add((byte)c);
        }

        return envByteList;
    }

    /// <summary>
    /// Takes 256 samples over CalEnvLength(step × interval) entries. The stride is the integer part
    /// of length/256, and its fraction accumulates, shifting a sample one index later each time the
    /// sum passes 1. E.g. step 125, interval 8 gives 1000, stride 3, fraction 0.90625; i=0 takes
    /// index 0, then i=3 lifts the sum to 1.8125, so index 4 is taken. envList needs at least that
    /// many entries.
    /// </summary>
    private byte[] GetEnvIncludeData(List<byte> envList, int step, int interval)
    {
        var envIncludeArray = new byte[257];
        var envLength = CalEnvLength(step * interval);

        double residue = 0;

        int normalInterval = envLength / 256;
        double residueInterval = (double)envLength / 256 - normalInterval;

        var data = 0;

        for (var i = 0; i < envLength; i += normalInterval)
        {
            residue += residueInterval;

            if (residue > 1)
            {
                residue -= 1;
                i += 1;
                if (i >= envLength)
                {
                    i -= 1;
                }
            }

            envIncludeArray[data++] = envList[i];
        }

        envIncludeArray[255] = envList[envLength - 1];

        return envIncludeArray;
    }

    /// <summary>
    /// Builds 32 lines of 'dw ' plus eight comma-separated values in three-digit lowercase hex,
    /// e.g. 127 as 0x07f.
    /// </summary>
    private string GetEnvelopeIncludeDataToString(byte[] envByteArray)
    {
        var envString = string.Empty;
        var envData = envByteArray;

        for (var temp = 0; temp < 256; temp += 0x8)
        {
            if (temp != 248)
            {
                var data = string.Empty;

                var endIndex = temp + 0x8 - 1;

                for (var j = temp; j <= endIndex; j++)
                {
                    data += $"0x{envData[j]:x3}";
                    if (j != endIndex)
                    {
                        data += ",";
                    }
                }

                envString += "dw " + data + "\n";
            }
            else
            {
                var data = string.Empty;

                // The last line (temp 248) carries indices 248 to 254 and ends with the fixed word
                // 0x300.
                var endIndex = temp + 0x8 - 2;

                for (var j = temp; j <= endIndex; j++)
                {
                    data += $"0x{envData[j]:x3},";
                }

                data += "0x300";
                envString += "dw " + data + "\n";
            }
        }

        return envString;
    }

    /// <summary>
    /// Interpolates linearly between consecutive points, one byte per integer X. Each segment adds
    /// its start Y and the values strictly inside it, and the last point's Y closes the list. E.g.
    /// (0,0),(4,100) has slope 25 and intercept 0, giving 0,25,50,75,100. Points need ascending,
    /// distinct X.
    /// </summary>
    public static List<byte> GetEnvArray(List<Point> envelopeList)
    {
        var pointList = envelopeList;
        var envArray = new List<byte>();

        for (var i = 1; i < pointList.Count; i++)
        {
            var slope = (float)(pointList[i].Y - pointList[i - 1].Y) / (float)(pointList[i].X - pointList[i - 1].X);
            var inter = (float)pointList[i].Y - slope * (float)pointList[i].X;

            var start = (int)pointList[i - 1].X;
            var end = (int)pointList[i].X;

            envArray.Add((byte)pointList[i - 1].Y);

            for (var p = start + 1; p < end; p++)
            {
                var envValue = (byte)((int)(slope * p) + inter);
                envArray.Add(envValue);
            }
        }

        envArray.Add((byte)pointList[pointList.Count - 1].Y);

        return envArray;
    }

    private EnvFileInfo ReadEnvFile(Action<string> action, string envPath)
    {
        var path = envPath;
        var fileName = System.IO.Path.GetFileName(path);

        try
        {
            if (!System.IO.File.Exists(path))
            {
                action.Invoke(fileName + " is not found!");
                return null;
            }

            using (var binaryReader = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read)))
            {
                // The first byte must be 0x64; the loop then skips the text block up to ';',
                // failing if the stream ends first.
                if (binaryReader.ReadByte() != 0x64)
                {
                    action.Invoke(fileName + " file format error!");
                    return null;
                }

                while (binaryReader.ReadChar() != ';')
                {
                    if (binaryReader.BaseStream.Position >= binaryReader.BaseStream.Length)
                    {
                        action.Invoke(fileName + " file format error!");
                        return null;
                    }
                }

                var version = binaryReader.ReadString();

                if (version != "V1.00")
                {
                    action.Invoke(fileName + " version is invalid!");
                    return null;
                }

                // Numbers are length-prefixed strings parsed by int.Parse; a malformed value
                // throws into the catch below.
                var count = int.Parse(binaryReader.ReadString());

                var envList = new List<Point>();

                for (int i = 0; i < count; i++)
                {
                    var x = int.Parse(binaryReader.ReadString());
                    var y = int.Parse(binaryReader.ReadString());
                    var point = new Point(x, y);

                    envList.Add(point);
                }

                var tempo = int.Parse(binaryReader.ReadString());

                var step = int.Parse(binaryReader.ReadString());

                var interval = int.Parse(binaryReader.ReadString());

                // Data stored with another interval is rescaled to span CalEnvLength(step × 8) and
                // then reported as interval 8.
                if (interval != 8)
                {
                    envList = ReCalEnvNodeList(envList.ToList(), step, 8);
                    interval = 8;
                }

                return new EnvFileInfo
                {
                    FilePath = envPath,
                    Step = step,
                    Tempo = tempo,
                    Interval = interval,
                    EnvelopeList = envList
                };
            }
        }
        catch (Exception e)
        {
            var s = e.Message;
            action.Invoke(fileName + " version is invalid!");
            return null;
        }
    }

    /// <summary>
    /// Multiplies each X by CalEnvLength(step × interval) over the last point's X, truncating; a
    /// point landing on an X already kept is dropped. E.g. step 30, interval 8 gives 240, rounded
    /// to 200; with last X 400 the rate is 0.5, so X 0,1,2 become 0,0,1 and the second is dropped.
    /// </summary>
    internal static List<Point> ReCalEnvNodeList(List<Point> envList, int newStep, int newInterval)
    {
        var oldEnvelopeList = envList;
        var rate = (double)CalEnvLength((newStep * newInterval)) / oldEnvelopeList[oldEnvelopeList.Count - 1].X;

        var newEnvelopeList = new List<Point>();

        foreach (var point in oldEnvelopeList)
        {
            var newX = (int)(point.X * rate);

            bool hasEqualValue = false;

            foreach (var newPoint in newEnvelopeList)
            {
                if (newX == (int)newPoint.X)
                {
                    hasEqualValue = true;
                    break;
                }
            }

            if (!hasEqualValue)
            {
                newEnvelopeList.Add(new Point(newX, point.Y));
            }
        }

        return newEnvelopeList;
    }

    /// <summary>
    /// Rounds 3- and 4-digit values down to their leading digit, 240 to 200 and 1234 to 1000; other
    /// lengths such as 96 or 12345 pass unchanged.
    /// </summary>
    private static int CalEnvLength(int envLength)
    {
        var length = envLength;

        switch (length.ToString().Length)
        {
            case 3:
                return (length / 100) * 100;
            case 4:
                return (length / 1000) * 1000;
            default:
                return length;
        }
    }
}
