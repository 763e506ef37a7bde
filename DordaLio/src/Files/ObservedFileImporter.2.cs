/*
 * Reads an observed pattern from text lines holding an x value and an intensity, separated by
 * spaces or tabs, and adds it as one observed pattern. Lines with fewer than two words are passed
 * over silently, lines whose first two words do not parse are logged and skipped, and words after
 * the second are ignored.
 */
using DordaLio.Utils;
using CymeTec;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DordaLio.Files
{
    public class ObservedFileImporter : FileImporter
    {
        public ObservedFileImporter(Model.IPatternFactory patternFactory) : base(patternFactory)
        {
        }

        /// <summary>
        /// Returns true only when at least one point was read; an empty or unreadable file, or any
        /// exception (which is logged), gives false.
        /// </summary>
        public override bool Import(Stream stream, string name, bool visible)
        {
            try
            {
                char[] delimiterChars = { '\t', ' ' };
                using (stream)
                {
                    List<DataPoint> points = new List<DataPoint>();
                    using (StreamReader file = new StreamReader(stream))
                    {
                        while (!file.EndOfStream)
                        {
                            string line = file.ReadLine();
                            string[] words = line.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);
                            if (words.Length >= 2)
                            {
                                double two, intensity;
                                // With the invariant culture, "1,234.5" reads as 1234.5 and "5-"
                                // as -5; a comma is not a separator, so "10.5,200" is a single
                                // word and its line is skipped.
                                if (double.TryParse(words[0], NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowTrailingSign, CultureInfo.InvariantCulture, out two) &&
                                    double.TryParse(words[1], NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowTrailingSign, CultureInfo.InvariantCulture, out intensity))
                                {
                                    points.Add(new DataPoint(two, intensity));
                                }
                                else
                                {
                                    Logger.Instance.WarnFormat("Cannot parse line: \"{0}\" in file {1}", line, name);
                                }
                            }
                        }
                        if (points.Count > 0)
                        {
                            AddObservedPattern(points, name, visible);
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Warn(String.Format("Error importing observed file: {0}", e.Message));
            }

            return false;
        }
    }
}
