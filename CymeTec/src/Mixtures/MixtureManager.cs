using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace CymeTec.Mixtures
{
    /// <summary>
    /// Keeps the fractions of the parts of a mixture summing to one while LockOccupancyTotal is
    /// set: one part may hold a given fraction, and the others share the rest in proportion to
    /// the fractions they had (equally when those are all zero).
    /// </summary>
    [Serializable]
    public class MixtureManager : INotifyPropertyChanged
    {
        private bool lockOccupancyTotal;

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public MixtureManager()
        {
            LockOccupancyTotal = true;
        }

        public bool LockOccupancyTotal
        {
            get { return lockOccupancyTotal; }
            set
            {
                if (lockOccupancyTotal != value)
                {
                    lockOccupancyTotal = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LockOccupancyTotal)));
                }
            }
        }

        /// <summary>
        /// The fractions after the part at index joined: with the total locked it takes an equal
        /// share (one over the number of parts) and the others share the rest.
        /// </summary>
        public List<double> Join(IList<double> fractions, int index)
        {
            var joined = fractions.ToList();
            if (LockOccupancyTotal)
            {
                joined[index] = 1.0 / joined.Count;
            }
            return Balance(joined, index);
        }

        /// <summary>
        /// The fractions balanced to a total of one, the fraction at fixedIndex kept (within 0 to
        /// 1) unless it is the only part; with no fixed part (−1) all are scaled. Unlocked, the
        /// fractions are returned as they are.
        /// </summary>
        public List<double> Balance(IList<double> fractions, int fixedIndex = -1)
        {
            var balanced = fractions.ToList();
            if (!LockOccupancyTotal || balanced.Count == 0)
            {
                return balanced;
            }
            double rest = 1;
            if (fixedIndex >= 0 && balanced.Count > 1)
            {
                balanced[fixedIndex] = Math.Min(1, Math.Max(0, balanced[fixedIndex]));
                rest -= balanced[fixedIndex];
            }
            else
            {
                fixedIndex = -1;
            }
            var others = Enumerable.Range(0, balanced.Count).Where(i => i != fixedIndex).ToList();
            double sum = others.Sum(i => balanced[i]);
            foreach (int i in others)
            {
                balanced[i] = sum > 0 ? balanced[i] * rest / sum : rest / others.Count;
            }
            return balanced;
        }
    }
}
