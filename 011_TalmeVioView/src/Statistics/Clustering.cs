using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Model.Statistics;

namespace TalmeVio.View.Statistics
{
	/// <summary>
	/// Clustering is using an algorithm to group the values of a series (multi-dimensional
	/// vector) into a specified number of clusters (N) by means of reducing the total variance
	/// withint each cluster.
	/// </summary>
	public class Clustering
	{
		/// <summary>
		/// The fixed seed makes a new instance give repeatable results for the same input. Later
		/// runs on the same instance differ because the generator keeps advancing.
		/// </summary>
		public Clustering()
		{
			this.Clusters = 4;
			NormalizationMode = NormalizationModes.Gaussian;
			DistanceMode = DistanceModes.Pythagorean;
			Iterations = 1;
			_random = new Random(0);
		}

		/// <summary>
		/// Specifies the desired number of clusters in which the data should be split.
		/// </summary>
		public int Clusters { get; set; }

		/// <summary>
		/// Specifies the algorithm to be used for normalizing the data before clustering.
		/// </summary>
		public NormalizationModes NormalizationMode { get; set; }

		/// <summary>
		/// Specifies the algorithm to be used for calculating the distance between two points.
		/// </summary>
		public DistanceModes DistanceMode { get; set; }

		/// <summary>
		/// The number of times the clustering should be run.  The results are the results of
		/// the iteration that has the lowest average distance to the centroid of the cluster.
		/// </summary>
		public int Iterations { get; set; }

		/// <summary>
		/// rawData is enumerated twice, so both passes must yield the items in the same order for
		/// clusters[j] to land on the right item.
		/// </summary>
		public void Cluster(IEnumerable<IClusterable> rawData)
		{
			var array = rawData.Select(rd => rd.Values).ToArray();
			int[] clusters = Cluster(array);
			// Put the numbers back into the data items
			int j = 0;
			foreach (var r in rawData)
			{
				r.Cluster = clusters[j++];
			}
		}

		/// <summary>
		/// Iterations of 3 gives three runs in total: the first run plus loop passes i = 1 and 2.
		/// </summary>
		public int[] Cluster(double[][] rawData)
		{
			double[][] data, means;

			// First just cluster
			var result = Cluster(rawData, out data, out means);
			if (Iterations <= 1) return result;

			// Pick the best clustering out of the number of iterations
			double distanceAvg = AverageDistance(result, data, means);
			int[] best = result;
			int i = 1;
			do
			{
				result = Cluster(rawData, out data, out means);
				var avg = AverageDistance(result, data, means);
				// The strict comparison keeps the earlier run when averages tie.
				if (avg < distanceAvg)
				{
					distanceAvg = avg;
					best = result;
				}
				++i;
			} while (i < Iterations);
			return best;
		}

		/// <summary>
		/// Empty input throws at data[0] on either normalization path.
		/// </summary>
		private int[] Cluster(double[][] rawData, out double[][] data, out double[][] means)
		{
			// 1. Normalize the data
			data = Normalize(rawData);

			// 2. Create an approximate clustering (two-dimensional array so each
			// cluster can have the means of its data calculated)
			bool changed = true;
			bool success = true;
			int[] clustering = InitClustering(data.Length, this.Clusters);
			means = Allocate(this.Clusters, data[0].Length);

			// Cluster until oscillation is established
			int maxCount = data.Length * 10;
			int ct = 0;
			// The loop stops when no row moves, when a cluster is empty, or at the cap. The
			// returned means may then predate the last reassignment.
			while (changed && success && ct < maxCount)
			{
				++ct;
				success = UpdateMeans(data, clustering, means);
				changed = UpdateClustering(data, clustering, means);
			}

			return clustering;
		}

		private double[][] Normalize(double[][] rawData)
		{
			// Scale selects the mean-based path; every other mode selects min-max.
			if (NormalizationMode != NormalizationModes.Gaussian)
			{
				return NormalizeLinear(rawData);
			}
			return NormalizeGaussian(rawData);
		}

		private static double[][] NormalizeGaussian(double[][] rawData)
		{
			// Works on a copy so the caller's arrays are left unchanged.
			var result = new double[rawData.Length][];
			for (int i = 0; i < rawData.Length; ++i)
			{
				result[i] = new double[rawData[i].Length];
				Array.Copy(rawData[i], result[i], rawData[i].Length);
			}

			// The column count comes from the first row, so all rows must be at least that long.
			for (int j = 0; j < result[0].Length; ++j)
			{
				double sum = 0.0;
				for (int i = 0; i < result.Length; ++i)
				{
					sum += result[i][j];
				}
				double mean = sum / result.Length;
				double sd = 0.0;
				for (int i = 0; i < result.Length; ++i)
				{
					sd += (result[i][j] - mean) * (result[i][j] - mean);
				}
				sd = Math.Sqrt(sd / result.Length);

				for (int i = 0; i < result.Length; ++i)
				{
					// Example: a column of 1 and 3 has mean 2 and sd sqrt((1+1)/2) = 1, giving -1 and 1.
					// A constant column gives 0/0 = NaN in every row.
					result[i][j] = (result[i][j] - mean) / sd;
				}
			}

			return result;
		}

		private static double[][] NormalizeLinear(double[][] rawData)
		{
			double[][] data = new double[rawData.Length][];
			if (data.Length == 0)
			{
				return data; // avoid other exceptions
			}

			double[][] minMax = new double[rawData[0].Length][];
			for (int i = 0; i < minMax.Length; i++)
			{
				// Slots per column: min, max, range.
				minMax[i] = new[] { double.MaxValue, double.MinValue, 0.0 };
			}

			for (int i = 0; i < rawData.Length; i++)
			{
				for (int j = 0; j < rawData[i].Length; j++)
				{
					minMax[j][0] = Math.Min(minMax[j][0], rawData[i][j]);
					minMax[j][1] = Math.Max(minMax[j][1], rawData[i][j]);
				}
			}
			for (int i = 0; i < minMax.Length; i++)
			{
				minMax[i][2] = minMax[i][1] - minMax[i][0];
			}


			for (int i = 0; i < rawData.Length; i++)
			{
				data[i] = new double[rawData[i].Length];
				for (int j = 0; j < rawData[i].Length; j++)
				{
					// Maps each column onto [-0.5, 0.5]. For example, with min 10 and max 30, the
					// value 20 becomes 0. A constant column has range 0 and yields NaN.
					data[i][j] = (rawData[i][j] - minMax[j][0]) / minMax[j][2] - 0.5;
				}
			}
			return data;
		}

		/// <summary>
		/// The first rows get ids 0..k-1 so every cluster starts non-empty when there are at least
		/// k rows. For example, 5 rows and k = 2 give [0, 1, r, r, r].
		/// </summary>
		private int[] InitClustering(int numTuples, int numClusters)
		{
			int[] clustering = new int[numTuples];

			for (int i = 0; i < numClusters && i < clustering.Length; ++i)
			{
				clustering[i] = i;
			}
			for (int i = numClusters; i < clustering.Length; ++i)
			{
				clustering[i] = _random.Next(0, numClusters);  // [0, numClusters)
			}
			return clustering;
		}

		/// <summary>
		/// Returns false before touching means if any cluster is empty, which leaves the previous
		/// means in place.
		/// </summary>
		private static bool UpdateMeans(double[][] data, int[] clustering, double[][] means)
		{
			int numClusters = means.Length;
			int[] clusterCounts = new int[numClusters];

			// do the following for each data tuple:
			// - get the cluster ID for the tuple
			// - increment that cluster count
			// - accumulate the tuple values in the accumulator for the cluster

			for (int i = 0; i < data.Length; ++i)
			{
				int cluster = clustering[i];
				++clusterCounts[cluster];
			}
			for (int k = 0; k < numClusters; ++k)
			{
				if (clusterCounts[k] == 0)
				{
					return false;
				}
			}

			// zero out means so they can be updated with new means
			for (int k = 0; k < means.Length; ++k)
			{
				for (int j = 0; j < means[k].Length; ++j)
				{
					means[k][j] = 0.0;
				}
			}

			for (int i = 0; i < data.Length; ++i)
			{
				int cluster = clustering[i];
				for (int j = 0; j < data[i].Length; ++j)
				{
					means[cluster][j] += data[i][j];
				}
			}
			for (int k = 0; k < means.Length; ++k)
			{
				for (int j = 0; j < means[k].Length; ++j)
				{
					means[k][j] /= clusterCounts[k];
				}
			}

			return true;
		}

		private static double[][] Allocate(int numClusters, int numColumns)
		{
			double[][] result = new double[numClusters][];
			for (int k = 0; k < numClusters; ++k)
			{
				result[k] = new double[numColumns];
			}
			return result;
		}

		private bool UpdateClustering(double[][] data, int[] clustering, double[][] means)
		{
			int clusterCount = means.Length;
			bool changed = false;

			// This is the same array as clustering, so rows are reassigned in place even when the
			// method later returns false.
			int[] newClustering = clustering;
			double[] distances = new double[clusterCount];

			// O(k * n).  for each tuple:
			// 1. check to see if the distance between the element and the mean
			// of its cluster is greater than the distance  between the element
			// and any of the other means:
			//      if the distance is greater, there is a better clustering for 
			//      for this data tuple: then update the clustering of that data 
			//      tuple to the new association or index and record the fact that 
			//      there was a change.

			for (int i = 0; i < data.Length; ++i)
			{
				for (int k = 0; k < clusterCount; ++k)
				{
					distances[k] = Distance(data[i], means[k]);
				}

				int newClusterID = MinIndex(distances);
				if (newClusterID != newClustering[i])
				{
					changed = true;
					newClustering[i] = newClusterID;
				}
			}

			// False covers both a stable assignment and an emptied cluster; the caller stops in
			// either case.
			if (changed == false)
			{
				return false;
			}

			// now you know if there were any changes: but in case there is a newly
			// created cluster, check to see if each cluster has at least one tuple
			// if there is an empty cluster, bail
			int[] clusterCounts = new int[clusterCount];
			for (int i = 0; i < data.Length; ++i)
			{
				int cluster = newClustering[i];
				++clusterCounts[cluster];
			}

			for (int k = 0; k < clusterCount; ++k)
			{
				if (clusterCounts[k] == 0)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Distance is how far away each tuple is from its cluster mean
		/// </summary>
		private double Distance(double[] tuple, double[] mean)
		{
			// Any mode other than Pythagorean uses the taxi-cab distance.
			if (DistanceMode != DistanceModes.Pythagorean)
			{
				return DistanceMahattan(tuple, mean);
			}
			return DistancePythagorean(tuple, mean);
		}

		/// <summary>
		/// Euclid's distance formula.
		/// Equivalent to Pythagoras' formula.
		/// </summary>
		private static double DistancePythagorean(double[] tuple, double[] mean)
		{
			double d = 0.0;
			for (int i = 0; i < tuple.Length; i++)
			{
				double dif = tuple[i] - mean[i];
				d += dif * dif;
			}
			return Math.Sqrt(d);
		}

		/// <summary>
		/// Taxi-cab distance formula.
		/// </summary>
		private static double DistanceMahattan(double[] tuple, double[] mean)
		{
			double d = 0.0;
			for (int i = 0; i < tuple.Length; i++)
			{
				var abs = Math.Abs(tuple[i] - mean[i]);
				d += abs;
			}
			return d;
		}

		/// <summary>
		/// Divides by the row count, so at least one row is required.
		/// </summary>
		private double AverageDistance(int[] cluster, double[][] data, double[][] means)
		{
			// Average distance between each datum and the centroid of its cluster
			double result = 0.0;
			for (int i = 0; i < data.Length; i++)
			{
				result += Distance(data[i], means[cluster[i]]);
			}
			return result / data.Length;
		}

		/// <summary>
		/// The strict comparison means ties go to the lowest cluster index.
		/// </summary>
		private static int MinIndex(double[] distances)
		{
			int iSmallest = 0;
			double smallDist = distances[0];
			for (int i = 0; i < distances.Length; i++)
			{
				if (distances[i] < smallDist)
				{
					smallDist = distances[i];
					iSmallest = i;
				}
			}
			return iSmallest;
		}

		/// <summary>
		/// Store a random number generator is handy way to avoid multiple clusterings having the
		/// same results.
		/// </summary>
		private Random _random;
	}
}
