/*
 * Stores values in a grid of three axes that grows when written to. The values sit in one flat
 * list, where cell (x, y, z) is at x + y*width + z*width*height. A parallel list of flags marks
 * the cells last set to a non-null value. The indexer's setter rebuilds both lists when a write
 * falls outside the current size, and Count and GetRow read the flags to measure runs of filled
 * cells.
 */
using System;
using System.Collections.Generic;

namespace RaceCoordinator {
	[Serializable]
	public class MultidimensionalList<T> {
		private List<T>		list_	= null;
		private List<bool>	countList_	= null;
		private int			width_;
		private int			height_;
		private int			depth_;

		public MultidimensionalList()
		{
		}

		public MultidimensionalList( MultidimensionalList<T> src )
		{
			if( src.list_ != null ) {
				this.list_ = new List<T>(src.list_);
				this.countList_ = new List<bool>(src.countList_);
			}
			this.width_	= src.width_;
			this.height_ = src.height_;
			this.depth_ = src.depth_;
		}
		///////////////////////////////////////////////////////////////////////

		///////////////////////////////////////////////////////////////////////
		public int Count()
		{
			// This is the x extent, not a count of filled cells.
			return( width_ );
		}

		///////////////////////////////////////////////////////////////////////
		public int Count( int x )
		{
			// Counts filled cells along y at z = 0, stopping at the first gap: flags true, true,
			// false, true give 2.
			int count = 0;
			if( x < width_ ) {
				for( int y = 0; y < height_; y++ ) {
					if( !countList_[x+y*width_] ) {
						break;
					}
					count++;
				}
			}
			return( count );
		}

		///////////////////////////////////////////////////////////////////////
		public int Count( int x, int y )
		{
			int count = 0;
			if( x < width_ && y < Count(x) ) {
				for( int z = 0; z < depth_; z++ ) {
					if( !countList_[x+y*width_+z*width_*height_] ) {
						break;	
					}
					count++;
				}
			}
			return( count );
		}

		///////////////////////////////////////////////////////////////////////
		public T this[int x, int y, int z ] {
			get {
				int index = x+y*width_+z*width_*height_;
				if( list_ != null && x < width_ && y < height_ && index < list_.Count ) {
					return( list_[index] );
				}
				return( default(T) );
			}
			set {
				// Growing keeps the larger extent on each axis. For example, setting (2, 0, 0) on
				// a 2 by 3 by 1 grid makes it 3 by 3 by 1, and the old cell (1, 2, 0) moves from
				// index 5 to 1 + 2*3 = 7.
				if( x >= width_ || y >= height_ || z >= depth_ ) {
					List<T> tmp = new List<T>();
					List<bool> tmpCount = new List<bool>();
					int newWidth = Math.Max( width_, x+1 );
					int newHeight = Math.Max( height_, y+1 );
					int newDepth = Math.Max( depth_, z+1 );
				
					for( int i = 0; i < newWidth*newHeight*newDepth; i++ ) {
						tmp.Add(default(T));
						tmpCount.Add( false );
					}
				
					for( int iz = 0; iz < newDepth; iz++ ) {
						for( int iy = 0; iy < newHeight; iy++ ) {
							for( int ix = 0; ix < newWidth; ix++ ) {
								if( iz < depth_ && iy < height_ && ix < width_ )
								{
									int iIndex = ix+iy*width_+iz*width_*height_;
									int iNewIndex = ix+iy*newWidth+iz*newWidth*newHeight;
									tmp[iNewIndex] = list_[iIndex];
									tmpCount[iNewIndex] = countList_[iIndex];
								}
							}
						}
					}
					width_ = newWidth;
					height_ = newHeight;
					depth_ = newDepth;
					list_ = tmp;
					countList_ = tmpCount;
				}
			
				list_[x+y*width_+z*width_*height_] = value;
				// For a non-nullable value type T this test is never true, so every write marks
				// the cell as filled.
				if( value == null ) {
					countList_[x+y*width_+z*width_*height_] = false;
					return;
				}
				countList_[x+y*width_+z*width_*height_] = true;
			}
		}
		///////////////////////////////////////////////////////////////////////

		///////////////////////////////////////////////////////////////////////
		public void GetRow( List<T> dst, int row )
		{
			dst.Clear();
			for( int index = 0; index < Count(row); index++ ) 
			{
				dst.Add( this[row, index, 0] );
			}
		}
	}
}
