/*
 * Reads observed data from a text stream, taking the first two numeric fields of each line as an
 * X, Y pair, then sorting the pairs by X and passing them to AddObservedPattern. Lines with fewer
 * than two fields are skipped silently, and lines whose pair won't parse are logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using CymeTec;
using System.Linq;

namespace DordaLio.Files
{
  /////////////////////////////////////////////////////////////////////
  public class ObservedFileImporter : FileImporter
  {
    bool IsCSVFile;
    public ObservedFileImporter(string path)
        : base(path, false) { }

    public override bool Import(Stream stream, string path, string name, bool visible)
    {
      // The extension check is case-insensitive, so ".CSV" also turns on comma handling.
      if (Path.GetExtension(path).ToLower() == ".csv")
      {
        IsCSVFile = true;
      }
      else
      {
        IsCSVFile = false;
      }
      try
      {
        char[] split = new char[] { '\t', ' ' };
        using (stream)
        {
          List<DataPoint> points = new List<DataPoint>();
          StreamReader reader = new StreamReader(stream);
          while (!reader.EndOfStream)
          {
            string line = reader.ReadLine();
            if (IsCSVFile)  // for .csv, replace commas with spaces. Then, read like a .dat
            {
              line = line.Replace(",", " ");
            }
            // Example: the CSV line "0.5,12,7" becomes "0.5 12 7" and yields (0.5, 12), and any
            // fields after the second are ignored.
            string[] s = line.Split(split, StringSplitOptions.RemoveEmptyEntries);
            if (s.Length >= 2)
            {
              double x = 0;
              double y = 0;
              NumberStyles styles = NumberStyles.Float | NumberStyles.AllowTrailingSign | NumberStyles.AllowThousands;
              if (double.TryParse(s[0], styles, CultureInfo.InvariantCulture, out x) &&
                double.TryParse(s[1], styles, CultureInfo.InvariantCulture, out y))
              {
                points.Add(new DataPoint(x, y));
              }
              else
              {
                Utils.Logger.Instance.WarnFormat("Cannot parse line: \"{0}\" in file {1}", line, name);
              }
            }
          }
          // A file with no parsable pairs returns false without adding a pattern.
          if (points.Count > 0)
          {
            // Sorting puts the pattern in ascending X order, whatever the order of lines in the
            // file.
            points = points.OrderBy(p => p.X).ToList();
            AddObservedPattern(points, name, visible);
            return true;
          }
        }
      }
      catch (Exception e)
      {
        // Any exception, including one thrown by AddObservedPattern, is logged and the method
        // returns false.
        Utils.Logger.Instance.Warn(string.Format("Error importing observed file: {0}", e.Message));
      }
      return false;
    }
    public override MemoryStream IconImage() { return GetIcon("dat"); }
  }
}
