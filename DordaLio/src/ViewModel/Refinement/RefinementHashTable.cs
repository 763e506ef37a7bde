using System.Runtime.InteropServices;

namespace DordaLio.ViewModel.Refinement
{
	[StructLayout(LayoutKind.Sequential)]
	public struct BucketRec
	{
		public string key;
		public nint ptr;              // pointer to object
	}

	/// <summary>
	/// buckets is one address to an array of pointers. numBucketsUsed counts filled slots out of
	/// numBuckets.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct HashTableRec
	{
		public int numBucketsUsed;
		public int numBuckets;
		public nint buckets;         // array of pointers to bucket records
	}
}
