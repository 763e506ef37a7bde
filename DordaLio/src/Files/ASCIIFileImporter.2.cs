/*
 * Reads a text-format pattern from a stream and passes the points to the base importer as an
 * observed pattern. Import wraps the stream in a reader kept in DataFile, and LoadObservedPattern
 * then scans it line by line. The *START, *STEP and *COUNT lines set the first x value, the x
 * spacing and the expected point count. Once those lines and *STOP have been seen, each token on
 * later lines becomes a y value at evenly spaced x.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Windows;

using CymeTec;

using DordaLio.Model;
using DordaLio.Utils;

namespace DordaLio.Files
{
	public class ASCIIFileImporter : FileImporter
	{
		/// <summary>
		/// Import sets this reader and disposes it, and LoadObservedPattern reads from it, so it
		/// only holds a usable reader during an Import call.
		/// </summary>
		StreamReader DataFile;

		public ASCIIFileImporter(IPatternFactory patternFactory) : base(patternFactory) { }

		public override bool Import(Stream stream, string name, bool visible)
		{
			try
			{
				// The outer using disposes the caller's stream along with the reader, so the
				// stream cannot be reused after Import returns.
				using (stream)
				{
					using (DataFile = new StreamReader(stream))
					{
						List<DataPoint> points = LoadObservedPattern();
						if (points != null)
						{
							AddObservedPattern(points, name, visible);
							return true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// A token that is not a number, or a header keyword with no value after it, throws
				// during parsing and ends here as a logged warning and a false return.
				Logger.Instance.Warn(string.Format("Error importing ASCII file: {0}", ex.Message));
			}

			return false;
		}

		private List<DataPoint> LoadObservedPattern()
		{
			// This spacing applies when the file has no *STEP line.
			double deltaX = 0.01;
			int numPoints = 0;

			bool bSTART = false;
			bool bSTOP = false;
			bool bSTEP = false;
			bool bCOUNT = false;

			// Bail early if we encounter an empty file
			if (DataFile.BaseStream.Length == 0)
				return null;

			// If we don't find UTF-8 where we expect it, this isn't our kind of ASCII file.
			// Bonus points if we find a BOM!
			if (DataFile.CurrentEncoding != Encoding.UTF8)
			{
				Error = "Unable to read file!";
				ErrorDetail = "This file does not appear to contain any readable data. (CrystalDiffract expects plain-text ASCII.)";
				return null;
			}

			List<DataPoint> points = new List<DataPoint>();

			int dataPointCounter = 0;
			Point xy = new Point();
			double currentPosition = 0.0;

			string line = string.Empty;
			while (!DataFile.EndOfStream)
			{
				line = DataFile.ReadLine();
				if (line.Length == 0)
					continue;
				string[] datum = line.Split(new char[] { ' ', '\t', '=', ',' }, StringSplitOptions.RemoveEmptyEntries);

				// Data is read only after all four header lines have appeared. Example: *START=10,
				// *STEP=0.02, *COUNT=3, then the line "5 6 7" gives the points (10,5), (10.02,6)
				// and (10.04,7).
				if (bSTART && bSTOP && bSTEP && bCOUNT && dataPointCounter < numPoints)
				{
					foreach (string val in datum)
					{
						xy.X = currentPosition;
						currentPosition += deltaX;

						xy.Y = Convert.ToDouble(val, CultureInfo.InvariantCulture);
						points.Add(new DataPoint(xy.X, xy.Y));

						dataPointCounter++;
					}
					continue;
				}

				if (datum.Length == 0)
					continue;

				string prefix = datum[0];

				if (prefix == "*START")
				{
					bSTART = true;
					currentPosition = Convert.ToDouble(datum[1], CultureInfo.InvariantCulture);
					continue;
				}

				if (prefix == "*STOP")
				{
					bSTOP = true;
					continue;
				}

				if (prefix == "*STEP")
				{
					bSTEP = true;
					deltaX = Convert.ToDouble(datum[1], CultureInfo.InvariantCulture);
					continue;
				}

				if (prefix == "*COUNT")
				{
					bCOUNT = true;
					numPoints = Convert.ToInt32(datum[1]);
					continue;
				}

				// After the count is reached, lines fall through to the keyword checks, so *END or
				// *EOF stops reading; without either, the loop runs to the end of the stream.
				if (prefix == "*END" || prefix == "*EOF")
					break;
			}

			// Error out if we got no data points.
			// Everything else (even erroneous data points) can be checked later, once we
			// know we have *something* to check...

			if (dataPointCounter == 0)
			{
				Logger.Instance.Warn("No data points found in file");
				return null;
			}

			return points;
		}
	}
}
