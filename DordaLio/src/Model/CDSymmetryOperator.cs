using System;
using System.Globalization;
using System.Text;
using CymeTec;

namespace DordaLio.Model
{
    /// <summary>
    /// A general equivalent position: an integer rotation and a fractional translation, read from a
    /// card such as "x,y+1/2,-z" or the fixed-width cards of CDSpaceGroups.
    /// </summary>
    [Serializable]
    public class CDSymmetryOperator : ICloneable
    {
        /// <summary>Initializes a new instance with a zero rotation and translation.</summary>
        public CDSymmetryOperator()
        {
            Rotation = new CMIntMatrix();
            Transformation = new CMVector();
        }

        /// <summary>Initializes a new instance from a card.</summary>
        /// <param name="card">Three rows, separated by commas, or by blanks where no row holds one.</param>
        public CDSymmetryOperator(string card)
            : this()
        {
            string[] rows = card.IndexOf(',') >= 0
                ? card.Split(',')
                : card.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var t = new double[3];
            for (int i = 0; i < 3 && i < rows.Length; i++)
            {
                t[i] = ParseRow(rows[i], i);
            }
            Transformation = new CMVector(t[0], t[1], t[2]);
        }

        /// <summary>Gets or sets the rotation part.</summary>
        public CMIntMatrix Rotation { get; set; }

        /// <summary>Gets or sets the translation part.</summary>
        public CMVector Transformation { get; set; }

        /// <summary>Gets the x row, such as "-x+y+1/2".</summary>
        public string XString
        {
            get { return RowString(0); }
        }

        /// <summary>Gets the y row.</summary>
        public string YString
        {
            get { return RowString(1); }
        }

        /// <summary>Gets the z row.</summary>
        public string ZString
        {
            get { return RowString(2); }
        }

        /// <summary>Gets the operator as the fixed-width card that CDSpaceGroups encodes.</summary>
        public string Card
        {
            get
            {
                string card;
                CDSpaceGroups.UpdateSymmCard(string.Format("{0},{1},{2}", XString, YString, ZString), out card);
                return card;
            }
        }

        /// <summary>Applies the operator to a fractional position.</summary>
        /// <param name="position">The position.</param>
        /// <returns>The new position, not moved into the cell.</returns>
        public CMVector Apply(CMVector position)
        {
            var m = Rotation.Matrix;
            return new CMVector(
                m[0, 0] * position.X + m[0, 1] * position.Y + m[0, 2] * position.Z + Transformation.X,
                m[1, 0] * position.X + m[1, 1] * position.Y + m[1, 2] * position.Z + Transformation.Y,
                m[2, 0] * position.X + m[2, 1] * position.Y + m[2, 2] * position.Z + Transformation.Z);
        }

        /// <summary>Makes a deep copy.</summary>
        public object Clone()
        {
            var m = Rotation.Matrix;
            return new CDSymmetryOperator
            {
                Rotation = new CMIntMatrix(m[0, 0], m[0, 1], m[0, 2], m[1, 0], m[1, 1], m[1, 2], m[2, 0], m[2, 1], m[2, 2]),
                Transformation = new CMVector(Transformation.X, Transformation.Y, Transformation.Z),
            };
        }

        /// <summary>Reads one row into the rotation and returns its translation, in [0,1).</summary>
        private double ParseRow(string row, int index)
        {
            double translation = 0;
            int sign = 1;
            int i = 0;
            while (i < row.Length)
            {
                char c = char.ToLowerInvariant(row[i]);
                if (c == '+' || c == '-')
                {
                    sign = c == '-' ? -1 : 1;
                    i++;
                }
                else if (c == 'x' || c == 'y' || c == 'z')
                {
                    Rotation.Matrix[index, c - 'x'] += sign;
                    sign = 1;
                    i++;
                }
                else if (char.IsDigit(c) || c == '.')
                {
                    int start = i;
                    while (i < row.Length && (char.IsDigit(row[i]) || row[i] == '.'))
                    {
                        i++;
                    }
                    double value = double.Parse(row.Substring(start, i - start), CultureInfo.InvariantCulture);
                    if (i < row.Length && row[i] == '/')
                    {
                        start = ++i;
                        while (i < row.Length && char.IsDigit(row[i]))
                        {
                            i++;
                        }
                        value /= double.Parse(row.Substring(start, i - start), CultureInfo.InvariantCulture);
                    }
                    translation += sign * value;
                    sign = 1;
                }
                else
                {
                    i++;
                }
            }
            translation -= Math.Floor(translation);
            return translation > 1 - 1e-6 ? 0 : translation;
        }

        /// <summary>Writes one row with the axes first and the translation as a fraction.</summary>
        private string RowString(int index)
        {
            var s = new StringBuilder();
            for (int j = 0; j < 3; j++)
            {
                int r = Rotation.Matrix[index, j];
                if (r != 0)
                {
                    s.Append(r < 0 ? "-" : (s.Length > 0 ? "+" : string.Empty));
                    if (Math.Abs(r) != 1)
                    {
                        s.Append(Math.Abs(r));
                    }
                    s.Append((char)('x' + j));
                }
            }
            double t = Transformation[index];
            if (Math.Abs(t) > 1e-6)
            {
                s.Append(t < 0 ? "-" : "+").Append(Fraction(Math.Abs(t)));
            }
            return s.ToString();
        }

        /// <summary>Writes a translation as the simplest fraction with a denominator up to 12, else as a decimal.</summary>
        private static string Fraction(double t)
        {
            for (int den = 1; den <= 12; den++)
            {
                double num = t * den;
                if (Math.Abs(num - Math.Round(num)) < 1e-4)
                {
                    return den == 1 ? string.Format("{0}", Math.Round(num)) : string.Format("{0}/{1}", Math.Round(num), den);
                }
            }
            return t.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
