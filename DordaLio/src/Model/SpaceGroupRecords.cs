using System;

namespace DordaLio.Model
{
    /// <summary>A general equivalent position: integer rotation and fractional translation.</summary>
    public class SymmOpRec : ICloneable
    {
        /// <summary>Rotation part, row by row.</summary>
        public int[,] rot = new int[3, 3];

        /// <summary>Translation part.</summary>
        public double[] trans = new double[3];

        /// <summary>Makes a deep copy.</summary>
        public object Clone()
        {
            return new SymmOpRec { rot = (int[,])rot.Clone(), trans = (double[])trans.Clone() };
        }
    }

    /// <summary>One setting of a space group, with its general equivalent positions as encoded symmetry cards.</summary>
    public class SpacegroupRec
    {
        /// <summary>Space-group number, 1 to 230; the closing record of the table holds 231.</summary>
        public int num;
        /// <summary>Origin choice 1 or 2, or 0 where the group has one origin.</summary>
        public int originChoice;
        /// <summary>Cell choice, one of the CDSpaceGroups.CellChoice characters.</summary>
        public char cellChoice;
        /// <summary>Short Hermann-Mauguin symbol, lattice letter first.</summary>
        public char[] shortIntl;
        /// <summary>Full Hermann-Mauguin symbol, lattice letter first.</summary>
        public char[] fullIntl;
        /// <summary>Schoenflies symbol, with its index in parentheses, e.g. "C2h(5)".</summary>
        public string schoenflies;
        /// <summary>Number of general equivalent positions, lattice centring left out.</summary>
        public int numGEPs;
        /// <summary>The general equivalent positions, encoded as by CDSpaceGroups.EncodeSymmCard.</summary>
        public int[] isym;

        /// <summary>Creates a record.</summary>
        public SpacegroupRec(int num, int originChoice, char cellChoice, string shortIntl, string fullIntl, string schoenflies, params int[] isym)
        {
            this.num = num;
            this.originChoice = originChoice;
            this.cellChoice = cellChoice;
            this.shortIntl = shortIntl.ToCharArray();
            this.fullIntl = fullIntl.ToCharArray();
            this.schoenflies = schoenflies;
            this.isym = isym;
            numGEPs = isym.Length;
        }
    }

    /// <summary>A space group with two origin choices, and the shift between them.</summary>
    public class OffsetSpacegroupRec
    {
        /// <summary>Space-group number; the closing record of the table holds 231.</summary>
        public int Num;
        /// <summary>Short symbol, as in the space-group table.</summary>
        public string Symbol;
        /// <summary>Position of the origin of choice 2 in the coordinates of choice 1.</summary>
        public double[] OShift;

        /// <summary>Creates a record.</summary>
        public OffsetSpacegroupRec(int num, string symbol, double x, double y, double z)
        {
            Num = num;
            Symbol = symbol;
            OShift = new[] { x, y, z };
        }
    }

    /// <summary>Another name of a space group.</summary>
    public class SynonymRec
    {
        /// <summary>Space-group number; the closing record of the table holds 231.</summary>
        public int num;
        /// <summary>The other name.</summary>
        public string synonym;

        /// <summary>Creates a record.</summary>
        public SynonymRec(int num, string synonym)
        {
            this.num = num;
            this.synonym = synonym;
        }
    }
}
