using System;
using System.Collections.Generic;
using Mogre;
using Math = System.Math;

namespace Ceville.Pathfinding
{
	/** Class to uniformly distribute graph-triangles in 2-dimensional regions (xz-components)
	 **/

	public class Bins3D
	{
		//mFilledBins only holds bins that have triangles associated with them
		private Dictionary<Index3, List<GraphTriangle>> mFilledBins;
		
		//maps empty bins to nearest filled ones
		private Dictionary<Index3, Index3> mEmptyBins2NearestFilledIndex;
	
		//number of bins along the three dimensional axis (x-,y-,z-dimension)
		private int[] mNumBinsPerDimension;
	
		/// <summary>
		/// Set by Initialise, which must run before GetNearestTriangle; until then the bin
		/// dictionaries are null.
		/// </summary>
		private Vector3 mMinBoundingPoint;
		private Vector3 mMaxBoundingPoint;
	
		
		/**
		 * Inner class to hold three dimensional indexes of bins
		 */
		public class Index3
		{
			public int X;
			public int Y;
			public int Z;
			
			public Index3( int x, int y, int z)
			{
				X = x;
				Y = y;
				Z = z;
			}
			
			/// <summary>
			/// Keeps each component within [pMin, count-1] of its own dimension, so positions
			/// outside the box land in edge bins.
			/// </summary>
			public void Clamp( int pMin, int[] pNumBinsPerDimension)
			{
				//clamp!
				X = Math.Max( pMin, Math.Min( X, pNumBinsPerDimension[0] - 1));
				Y = Math.Max( pMin, Math.Min( Y, pNumBinsPerDimension[1] - 1));
				Z = Math.Max( pMin, Math.Min( Z, pNumBinsPerDimension[2] - 1));
			}
			
			//provides array-like access to the index
			public int this[int index]
			{
				get
				{
					if( index == 0)
						return X;
					else if( index == 1)
						return Y;
					else if( index == 2)
						return Z;
					// Only indexes 0 to 2 map to X, Y and Z. Any other index reads as -1 and is
					// ignored on write. Callers also use -1 as the marker for a corner not yet
					// set.
					return -1;
				}
				set
				{
					if( index == 0)
						X = value;
					else if( index == 1)
						Y = value;
					else if( index == 2)
						Z = value;
				}
			}
			
			public override int GetHashCode()
			{
				// This matches Equals, so Index3 can key dictionaries. With Y == 0 the hash is X +
				// 23 * Z, so e.g. (23,0,0) and (0,0,1) collide; that costs speed, not correctness.
				return X + 13 * Y + 23 * Z;
			}
			
			public override bool Equals(object obj)
			{
				try
				{
					// A null or non-Index3 argument throws here and is rethrown wrapped, so Equals
					// never returns false for a foreign object.
					Index3 i3 = (Index3)obj;
					
					if( X == i3.X && Y == i3.Y && Z == i3.Z )
						return true;
					else
						return false;
				}
				catch( Exception exc )
				{
					throw new Exception("Index3::Equals(): two objects of a different kind are compared!", exc);
				}
			}
		}
	

		/** 
		 * Constructor
		 * @param pNumBinsPerDimension: number of bins along each dimension (x and z axis - no use for y-component yet!)
		 */
		public Bins3D( int pNumBinsPerDimension)
		{
			mNumBinsPerDimension = new int[3];
			mNumBinsPerDimension[0] = pNumBinsPerDimension;
			// There is only one bin along y, so lookups and the nearest-filled table work on the
			// x/z plane, and every stored Index3 has Y == 0.
			mNumBinsPerDimension[1] = 1; 
			mNumBinsPerDimension[2] = pNumBinsPerDimension;
		}
		
		/** 
		 * Searches among all triangles the triangle that is closest to the 3D (world) position pWorldPosition - uses fast search in bins!
		 * If pOnlyConsiderTrianglesBeneath is set to true, then only triangles with distance of +-1.0 are taken into account.
		 */
		public GraphTriangle GetNearestTriangle( Vector3 pWorldPosition, bool pOnlyConsiderTrianglesBeneath)
		{
			/****FIND MIN/MAX BINS THAT CONTAIN A CERTAIN TRIANGLE****/
			//NOTE: currently, the a bin-region covers the mid-point +- stepsize/2.0!!!
			
			//set indexes of bins that contain min/max triangles/points to outitialise status (-1,-1,-1)
			Index3 minTriIndex = new Index3(-1, -1, -1);
			Index3 maxTriIndex = new Index3(-1, -1, -1);
			//...and find bin-region in which points are located...
			for( int i = 0; i < 3; ++i)
			{
				float boundingMax = mMaxBoundingPoint.x;
				float boundingMin = mMinBoundingPoint.x;
				float pointComp = pWorldPosition.x;
				if( i == 1)
				{
					boundingMax = mMaxBoundingPoint.y;
					boundingMin = mMinBoundingPoint.y;
					pointComp = pWorldPosition.y;
				}
				else if( i == 2)
				{
					boundingMax = mMaxBoundingPoint.z;
					boundingMin = mMinBoundingPoint.z;
					pointComp = pWorldPosition.z;
				}
				//calculate the binStepSize...
				float binStepSize = (boundingMax - boundingMin) / mNumBinsPerDimension[i];
				//if point is outside of bounding points, set *entire* bin-index-region to boundary bins
				if (pointComp < (boundingMin + binStepSize / 2.0f ) )
				{
					minTriIndex[i] = 0;
					maxTriIndex[i] = 0;
				}
				else if (pointComp >= (boundingMax - binStepSize / 2.0f ) )
				{
					minTriIndex[i] = mNumBinsPerDimension[i] - 1;
					maxTriIndex[i] = mNumBinsPerDimension[i] - 1;
				}
				else
				{
					//ok, point located in region that contains all bins, now figure out which bin
					float rel = ((float)pointComp-boundingMin) / binStepSize;
					// The search window is one bin wide and centred on the point, so it covers at
					// most two bins per axis. Example: bounds 0..100 with 10 bins give step 10.
					// For x = 37, rel is 3.7, giving bins floor(3.2)=3 and floor(4.2)=4, the cells
					// [30,40) and [40,50). Within half a step of either bound, only the edge bin
					// is taken.
					minTriIndex[i] = (int)Math.Floor(  ( rel-0.5f) );
					maxTriIndex[i] = (int)Math.Floor(  ( rel+0.5f));
				}
			}
			
			//clamp *at first*
			minTriIndex.Clamp( 0, mNumBinsPerDimension );
			// Clamped so the loops below never address a bin outside the grid.
			maxTriIndex.Clamp( 0, mNumBinsPerDimension );
			
			
			/****ADD ALL TRIANGLES IN THESE BINS TO FETCHED LIST****/
			//ok, we got the min/max region now get all triangles, but make them unique *ARGHHH*
			Dictionary<GraphTriangle, bool> consideredTriangles = new Dictionary<GraphTriangle, bool>();
			// A triangle spanning several bins is stored in each of them; the dictionary keeps it
			// in the candidate list only once.
			List<GraphTriangle> fetchedTriangles = new List<GraphTriangle>();
			for( int xx = minTriIndex.X; xx <= maxTriIndex.X; ++xx)
			{
				for( int yy = minTriIndex.Y; yy <= maxTriIndex.Y; ++yy)
				{
					for( int zz = minTriIndex.Z; zz <= maxTriIndex.Z; ++zz)
					{
						Index3 i = new Index3( xx, yy, zz);
						if( mFilledBins.ContainsKey(i))
						{
							List<GraphTriangle> triangles = mFilledBins[i];
							for( int k = 0; k < triangles.Count; ++k)
							{
								if( !consideredTriangles.ContainsKey(triangles[k]))
								{
									consideredTriangles.Add(triangles[k], true);
									fetchedTriangles.Add(triangles[k]);
								}
							}
						}
					}
				}
			}
			//clear Dictionary - NO LONGER NEEDED!!!
			consideredTriangles.Clear();
			
			/***FIND NEAREST BIN***/
			//if there are no triangles, then search for a nearest filled bin...
			if( fetchedTriangles.Count == 0 )
			{
				//X-Dimension
				float binStepSize = (mMaxBoundingPoint.x-mMinBoundingPoint.x) / mNumBinsPerDimension[0];
				// Fallback: take the plain cell containing the point. The table has an entry for
				// every in-range bin, and filled bins map to themselves.
				int xIndex = (int)Math.Floor( ( (pWorldPosition.x-mMinBoundingPoint.x) / binStepSize) );
				//Y-Dimension
				binStepSize = (mMaxBoundingPoint.y-mMinBoundingPoint.y) / mNumBinsPerDimension[1];
				int yIndex = (int)Math.Floor( ( (pWorldPosition.y-mMinBoundingPoint.y) / binStepSize) );
				//Z-Dimension
				binStepSize = (mMaxBoundingPoint.z-mMinBoundingPoint.z) / mNumBinsPerDimension[2];
				int zIndex = (int)Math.Floor( ( (pWorldPosition.z-mMinBoundingPoint.z) / binStepSize) );
				
				//...and retrieve corresponding point
				Index3 i = new Index3(xIndex, yIndex, zIndex);
				// Without the clamp, a position outside the bounding box gives a negative or
				// too-large index and the lookup throws KeyNotFoundException.
				i.Clamp( 0, mNumBinsPerDimension);
				Index3 foundIndex = mEmptyBins2NearestFilledIndex[i];
				// This now refers to the grid's own list, so it must only be read.
				fetchedTriangles = mFilledBins[foundIndex];
			}
			
			//WHAT NOW?!
			if( fetchedTriangles.Count == 0 )
				throw new Exception("Bin3D::GetNearestTriangle(): found no triangle! Is the navigationmesh empty?");
			
			//...go through search triangles and find closest one...keep in mind position has to be inside or edge!
			int foundTriangle = -1;
			bool mayUse = false;
			Vector3 sect = new Vector3();
			float foundDistance = float.PositiveInfinity;
			float foundHeightDiff = float.PositiveInfinity;	//remember the height distance...one is stored already
			// The nearest triangle is chosen by ZXDistanceTo. Distances within Pathfinder.EPS
			// count as a tie, and the tie goes to the smaller height gap between sect and the
			// position. The first accepted candidate always takes the second branch, because no
			// finite distance is within EPS of infinity.
			for( int i = 0; i < fetchedTriangles.Count; ++i)
			{
				float dist = fetchedTriangles[i].ZXDistanceTo( pWorldPosition, ref sect, ref mayUse);
				// With pOnlyConsiderTrianglesBeneath, triangles whose mayUse comes back false are
				// skipped. If all of them are skipped, the method returns null instead of
				// throwing.
				if( pOnlyConsiderTrianglesBeneath && !mayUse)	//for the initial routing we only want triangles beneath us...
					continue;
				//maintain distancing
				if( Math.Abs(dist - foundDistance) <= Pathfinder.EPS)	//someone's here!
				{
					//take the one with minimal height difference!
					float heightDiff = Math.Abs(sect.y - pWorldPosition.y);
					if( heightDiff >= foundHeightDiff)
						continue;	//ok, this one's not it
					foundTriangle = i;
					// Accepting a tie also moves foundDistance, so the reference distance can
					// shift by up to EPS per accepted tie.
					foundDistance = dist;
					foundHeightDiff = heightDiff;
				}
				else if( dist <= foundDistance)	//new distance is smaller or EQUAL to former one, then take ist hight!
				{
					foundTriangle = i;
					foundDistance = dist;
					foundHeightDiff = Math.Abs(sect.y - pWorldPosition.y);				
				}
			}
			//WHAT NOW?!
			if( foundTriangle < 0)
				return null;
			return fetchedTriangles[foundTriangle];			
		}
		
		/** 
		 * initialise the grid with a list of triangles; distribute these triangles in regular grid
		 */
		public void Initialise( List<GraphTriangle> pTriangles)
		{
			LogManager.Singleton.LogMessage("Bins3D: " + mNumBinsPerDimension[0] + " bins for x/z-component - 1 for y-component");
			
			//initialise mMaxBoundingPoint and mMinBoundingPoint from vertices of scene
			_initialiseBoundingPoints( pTriangles);
			
			//Initialise filled bins...
			mFilledBins = new Dictionary<Index3, List<GraphTriangle>>();
			for( int i = 0; i < pTriangles.Count; ++i)
			{
				//get triangle
				GraphTriangle t = pTriangles[i];
				
				// Triangles whose normal has no y component are vertical. They are never binned,
				// so no lookup can return them.
				if( t.Normal.y == 0)
					continue;
				
				//ok, get triangle...
				Index3 TMinIndex = new Index3(-1, -1, -1);
				// -1 means no vertex seen yet, so the first vertex sets both corners.
				Index3 TMaxIndex = new Index3(-1, -1, -1);
				for( int v = 0; v < 3; ++v)
				{
					//first calculate indexes in each dimension for this triangle-vertex
					Vector3 vertex = t[v].AssociatedVertex;
					for( int dim = 0; dim < 3; ++dim)
					{
						float boundingMax = mMaxBoundingPoint.x;
						float boundingMin = mMinBoundingPoint.x;
						float pointComp = vertex.x;
						int vertIndex = -1;
						if( dim == 1)
						{
							boundingMax = mMaxBoundingPoint.y;
							boundingMin = mMinBoundingPoint.y;
							pointComp = vertex.y;
						}
						else if( dim == 2)
						{
							boundingMax = mMaxBoundingPoint.z;
							boundingMin = mMinBoundingPoint.z;
							pointComp = vertex.z;
						}
						//calculate the binStepSize...
						float binStepSize = (boundingMax - boundingMin) / mNumBinsPerDimension[dim];
						// Bin k covers [min + k*step, min + (k+1)*step). A vertex lying exactly on
						// the max bound gives index n (e.g. 100 with step 10 gives 10), hence the
						// clamp to n-1.
						vertIndex = (int)Math.Floor(  ((float)pointComp-boundingMin) / binStepSize);
						if( vertIndex > mNumBinsPerDimension[dim] - 1)
							vertIndex = mNumBinsPerDimension[dim] - 1;
						if( vertIndex < 0)
							vertIndex = 0;
						//check for right/left position
						if( vertIndex < TMinIndex[dim] || TMinIndex[dim] == -1)
							TMinIndex[dim] = vertIndex;
						if( vertIndex > TMaxIndex[dim] || TMaxIndex[dim] == -1)
							TMaxIndex[dim] = vertIndex;
					}
				}
				//add triangle reference to all bins (3dim) that it is part of
				for( int x = TMinIndex.X; x <= TMaxIndex.X; ++x)
				{
					for( int y = TMinIndex.Y; y <= TMaxIndex.Y; ++y)
					{
						for( int z = TMinIndex.Z; z <= TMaxIndex.Z; ++z)
						{
							// The triangle is stored in every bin of its vertices' index box,
							// which may include bins it does not cross. Bins only narrow the
							// candidates; ZXDistanceTo decides.
							Index3 current = new Index3( x, y, z);
							if( !mFilledBins.ContainsKey( current))
							{
								mFilledBins[current] = new List<GraphTriangle>();
							}
							mFilledBins[current].Add(t);
						}
					}
				}
			}
			
			/**** HANDLE EMPTY BINS ***/
			//find all bins that are part of this range - look up what main bins they do exist in and save it somehow
			mEmptyBins2NearestFilledIndex = new Dictionary<Index3, Index3>();
			for( int x = 0; x < mNumBinsPerDimension[0]; ++x)
			{
				for( int y = 0; y < mNumBinsPerDimension[1]; ++y)
				{
					for( int z = 0; z < mNumBinsPerDimension[2]; ++z)
					{
						//calculated bin exists?
						Index3 current = new Index3( x, y, z);
						if( mFilledBins.ContainsKey( current))
						{
							// Filled bins map to themselves, so the fallback needs no separate
							// check.
							mEmptyBins2NearestFilledIndex.Add(current, current);
						}
						else
						{
							//find closest bin
							Dictionary<Index3, List<GraphTriangle>>.KeyCollection.Enumerator emIt = mFilledBins.Keys.GetEnumerator();
							// Distance is in bin units on x and z only. The strict < keeps the
							// first of equally near filled bins in dictionary order. Every empty
							// bin scans all filled bins, so setup cost grows with bins times
							// filled bins.
							float minFoundDistanceSquare = float.MaxValue;
							Index3 closestFilled = null;
							while( emIt.MoveNext())
							{
								Index3 filledBinIndex = emIt.Current;
								//calculate distance...
								float dx = (float)filledBinIndex.X - (float)current.X;
								float dz = (float)filledBinIndex.Z - (float)current.Z;
								float distSquare = (dx * dx + dz * dz);
								if( distSquare < minFoundDistanceSquare)
								{
									minFoundDistanceSquare = distSquare;
									closestFilled = filledBinIndex;
								}
							}
							//remember the closest filled one
							mEmptyBins2NearestFilledIndex.Add(current, closestFilled);
						}
					}
				}
			}
			
			//contains the full amount of bins...
			long totalBins = mNumBinsPerDimension[0] * mNumBinsPerDimension[1] * mNumBinsPerDimension[2];
			
			//ok, log some statistics for performance evaluation...
			long numTriangleReferences = 0;
			long numFilledBins = 0;
			long minFound = long.MaxValue;
			long maxFound = long.MinValue;	
			foreach( KeyValuePair<Index3, List<GraphTriangle>> kvp in mFilledBins)
			{
				List<GraphTriangle> l = kvp.Value;
				// Counting down from the full grid leaves totalBins as the number of empty bins
				// for the log line.
				--totalBins;
				++numFilledBins;
				numTriangleReferences += l.Count;
				if( l.Count > maxFound)
					maxFound = l.Count;
				if( l.Count < minFound)
					minFound = l.Count;
			}
			LogManager.Singleton.LogMessage("Bins3D: bin-layout: " + totalBins + " empty; " + maxFound + " max #triangles/bin; " + minFound + " min #triangles/bin; " +
			                                ((float)numTriangleReferences / (float)numFilledBins).ToString("0.00") + " medium #triangles/bin; " +
			                                ((float)numTriangleReferences / (float)pTriangles.Count).ToString("0.00") + " medium #references stored per triangle");
		} 

		/**
		 * Initialize mMaxBoundingPoint and mMinBoundingPoint from all triangles
		 */
		private void _initialiseBoundingPoints( List<GraphTriangle> pTriangles)
		{
			// float.MinValue is the most negative float. Starting min at MaxValue and max at
			// MinValue lets the first vertex set both bounds.
			mMinBoundingPoint = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
			mMaxBoundingPoint = new Vector3(float.MinValue, float.MinValue, float.MinValue);
			for( int i = 0; i < pTriangles.Count; ++i)
			{
				//get triangle
				GraphTriangle t = pTriangles[i];
				//go through its associated nodes -> all have to be used for the bounding box...
				for( int j = 0; j < 3; ++j)
				{
					Vector3 vert = t[j].AssociatedVertex;
					if (vert.x > mMaxBoundingPoint.x)
						mMaxBoundingPoint.x = vert.x;
					if (vert.x < mMinBoundingPoint.x)
						mMinBoundingPoint.x = vert.x;
						
					if (vert.y > mMaxBoundingPoint.y)
						mMaxBoundingPoint.y = vert.y;
					if (vert.y < mMinBoundingPoint.y)
						mMinBoundingPoint.y = vert.y;
					
					if (vert.z > mMaxBoundingPoint.z)
						mMaxBoundingPoint.z = vert.z;
					if (vert.z < mMinBoundingPoint.z)
						mMinBoundingPoint.z = vert.z;
				}
			}
			LogManager.Singleton.LogMessage("Bins3D: min bounding point: " + mMinBoundingPoint + "; max bounding point: " + mMaxBoundingPoint);
		}
	} 
}
