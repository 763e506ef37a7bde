/*
 * Parses a text stream of header keywords followed by y-values into a list of evenly spaced x,y
 * data points and hands it to the base importer. Import wraps the stream in a reader stored in
 * DataFile, which LoadObservedPattern then reads line by line, so that method only works inside
 * Import's using block. Any exception is logged and reported as a false result.
 */
using DordaLio.Utils;
using CymeTec;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;

namespace DordaLio.Files
{
    public class ASCIIFileImporter : FileImporter
    {
        /// <summary>
        /// Assigned by Import and disposed when its using block ends.
        /// </summary>
        private StreamReader DataFile;

        public ASCIIFileImporter(string path) : base(path, false)
        {
        }

        public override bool Import(Stream stream, string path, string name, bool visible)
        {
            try
            {
                using (stream)
                using (DataFile = new StreamReader(stream))
                {
                    List<DataPoint> list = LoadObservedPattern();
                    if (list != null)
                    {
                        AddObservedPattern(list, name, visible);
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Warn(string.Format("Error importing ASCII file: {0}", e.Message));
            }
            // Reached after an exception or when loading returns null, such as for an empty stream
            // or a file with no points.
            return false;
        }

        private List<DataPoint> LoadObservedPattern()
        {
            double step = 0.01;
            int count = 0;
            bool hasStart = false;
            bool hasStop = false;
            bool hasStep = false;
            bool hasCount = false;
            // An empty stream returns null without setting Error.
            if (DataFile.BaseStream.Length == 0)
            {
                return null;
            }

            if (DataFile.CurrentEncoding != System.Text.Encoding.UTF8)
            {
                Error = "Unable to read file!";
                ErrorDetail = "This file does not appear to contain any readable data. (CrystalDiffract expects plain-text ASCII.)";
                return null;
            }
            List<DataPoint> list = new List<DataPoint>();
            int pointCount = 0;
            Point point = default;
            double x = 0.0;
            string line = string.Empty;
            while (!DataFile.EndOfStream)
            {
                line = DataFile.ReadLine();
                if (line.Length == 0)
                {
                    continue;
                }
                // Splitting on '=' and ',' as well as whitespace lets a header be written as
                // "*STEP=0.02" or "*STEP 0.02".
                string[] fields = line.Split(new char[4] { ' ', '\t', '=', ',' }, StringSplitOptions.RemoveEmptyEntries);
                // Values are read only once all four headers are seen, and each value takes the
                // next x: with *START 10, *STEP 0.02 and *COUNT 3, the line "5 6 7" gives (10,5),
                // (10.02,6), (10.04,7). The count is checked per line, so every value on a line is
                // taken.
                if (hasStart && hasStop && hasStep && hasCount && pointCount < count)
                {
                    foreach (string s in fields)
                    {
                        point.X = x;
                        x += step;
                        point.Y = Convert.ToDouble(s, CultureInfo.InvariantCulture);
                        list.Add(new DataPoint(point.X, point.Y));
                        pointCount++;
                    }
                    continue;
                }
                // A line of only separators leaves fields empty and is skipped.
                if (fields.Length == 0)
                {
                    continue;
                }
                string keyword = fields[0];
                if (keyword == "*START")
                {
                    hasStart = true;
                    // A keyword without a value makes fields[1] throw, which Import catches.
                    x = Convert.ToDouble(fields[1], CultureInfo.InvariantCulture);
                }
                else if (keyword == "*STOP")
                {
                    // Only the presence of this header is required; its value is not read.
                    hasStop = true;
                }
                else if (keyword == "*STEP")
                {
                    hasStep = true;
                    step = Convert.ToDouble(fields[1], CultureInfo.InvariantCulture);
                }
                else if (keyword == "*COUNT")
                {
                    hasCount = true;
                    count = Convert.ToInt32(fields[1]);
                }
                else if (keyword == "*END" || keyword == "*EOF")
                {
                    break;
                }
            }
            // If the headers never all appear, no lines are read as data and this returns null.
            if (pointCount == 0)
            {
                Logger.Instance.Warn("No data points found in file");
                return null;
            }
            return list;
        }
    }
}
