/*
 * Keeps race participants in a flat list addressed as x + y*width + z*width*height, with a
 * parallel list of flags marking which slots hold a non-null entry. Setting through the indexer
 * rebuilds both lists when a coordinate lies beyond the current size, so the lists exist only
 * after the first set. The Count overloads read the flags to report how many consecutive slots are
 * filled from the start of a row or depth column.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RaceCoordinator
{
    [Serializable]
    public class MultidimensionalList
    {
        /// <summary>
        /// Null until the first set; once created it always has width_*height_*depth_ slots, the
        /// same length as countList_.
        /// </summary>
        private List<RaceParticpant> list_;
        /// <summary>
        /// True where the matching list_ slot holds a non-null participant; the Count overloads
        /// read this list, not list_.
        /// </summary>
        private List<bool> countList_;
        private int width_; //x
        private int height_;//y
        private int depth_;//z

        public MultidimensionalList()
        {
        }

        /// <summary>
        /// Copies both lists so this grid can be resized or set without changing src; a src that
        /// was never set leaves both lists null here too.
        /// </summary>
        public MultidimensionalList(MultidimensionalList src)
        {
            if (src.list_ != null)
            {
                list_ = new List<RaceParticpant>(src.list_);
                countList_ = new List<bool>(src.countList_);
            }
            width_ = src.width_;
            height_ = src.height_;
            depth_ = src.depth_;
        }

        /// <summary>
        /// 要素の数を返します
        /// </summary>
        public int Count()
        {
            // Returns the width only, not the number of filled slots.
            return (width_);
        }

        /// <summary>
        /// 指定位置の要素の数を返します
        /// </summary>
        public int Count(int x)
        {
            // Walks y at depth 0 and stops at the first empty slot; with (0,0) and (0,1) filled
            // and (0,2) empty, Count(0) is 2 even if (0,3) is filled.
            int count = 0;
            if (x < width_)
            {
                for (int i = 0; i < height_; i++)
                {
                    if (countList_[x + (i * width_)] == false)
                    {
                        break;
                    }
                    count++;
                }
            }
            return (count);
        }

        /// <summary>
        /// 指定位置の要素の数を返します
        /// </summary>
        public int Count(int x, int y)
        {
            int count = 0;
            // Only rows reached by Count(x) are examined, so a filled (x,y) lying past a gap
            // returns 0.
            if (x < width_ && y < Count(x))
            {
                for (int i = 0; i < depth_; i++)
                {
                    if (countList_[x + (y * width_) + (i * width_ * height_)] == false)
                    {
                        break;
                    }
                    count++;
                }
            }
            return (count);
        }

        /// <summary>
        /// 指定位置の要素を取得・設定します
        /// </summary>
        public RaceParticpant this[int x, int y, int z]
        {
            get
            {
                int index = x + (y * width_) + (z * width_ * height_);
                if (list_ != null && x < width_ && y < height_ && index < list_.Count)
                {
                    return (list_[index]);
                }
                return (null);
            }
            set
            {
                // Any axis out of range triggers a rebuild with each dimension stretched to fit;
                // dimensions never shrink.
                if (x >= width_ || y >= height_ || z >= depth_)
                {
                    List<RaceParticpant> list = new List<RaceParticpant>();
                    List<bool> count = new List<bool>();

                    int MaxWidth = Math.Max(width_, x + 1);
                    int MaxHeight = Math.Max(height_, y + 1);
                    int MaxDepth = Math.Max(depth_, z + 1);
                    int MaxCount = MaxWidth * MaxHeight * MaxDepth;
                    for (int i = 0; i < MaxCount; i++)
                    {
                        list.Add(null);
                        count.Add(false);
                    }
                    // Entries must be moved because the strides change: a 2x3x1 grid grown to
                    // 5x3x1 by setting (4,0,0) moves (1,2,0) from index 5 to 1+2*5=11.
                    for (int k = 0; k < MaxDepth; k++)
                    {
                        for (int j = 0; j < MaxHeight; j++)
                        {
                            for (int i = 0; i < MaxWidth; i++)
                            {
                                if (k < depth_ && j < height_ && i < width_)
                                {
                                    int srcIndex = i + (j * width_) + (k * width_ * height_);
                                    int dstIndex = i + (j * MaxWidth) + (k * MaxWidth * MaxHeight);
                                    list[dstIndex]=list_[srcIndex];
                                    count[dstIndex] = countList_[srcIndex];
                                }
                            }
                        }
                    }
                    // Dimensions change only after the copy, since srcIndex above depends on the
                    // old width_ and height_.
                    width_ = MaxWidth;
                    height_ = MaxHeight;
                    depth_ = MaxDepth;
                    list_ = list;
                    countList_ = count;
                }
                list_[x + (y * width_) + (z * width_ * height_)] = value;
                // Setting null clears the flag, so the Count overloads treat that slot as a gap.
                if (value == null)
                {
                    countList_[x + (y * width_) + (z * width_ * height_)] = false;
                }
                else 
                {
                    countList_[x + (y * width_) + (z * width_ * height_)] = true;
                }
            }
        }
    }
}
