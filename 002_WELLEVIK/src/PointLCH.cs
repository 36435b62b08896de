/*
 * Represents a control point on a chart, stored in size-independent units: X from 0 to 359 left to
 * right, and Y from +100 at the top to -100 at the bottom. GetX and GetY map these back to pixels
 * for a given panel size. Each point keeps a small ellipse GraphicsPath around its pixel position.
 * Only X, Y and Radius are serialized.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Drawing.Drawing2D;

namespace WELLEVIK
{       
    [Serializable]
    public class PointLCH
    {
        [XmlIgnore]
        public GraphicsPath GraphicsPath;
        public int X;
        public float Y;
        public int Radius = 30;
        [XmlIgnore]
        public bool Focused;
        [XmlIgnore]
        public bool Selected;

        public PointLCH()
        {
        }

        /// <summary>
        /// Converts a pixel position to stored units. With width 360, x=180 gives X=180; with
        /// height 201, y=0 gives Y=100 and y=200 gives Y=-100. A size of 1 or less gives 0. This
        /// path is 23 pixels wide, against 15 in UpdatePath.
        /// </summary>
        public PointLCH(int x, int y, int width, int height)
        {
            GraphicsPath = new GraphicsPath();
            GraphicsPath.AddEllipse(x - 11, y - 11, 23, 23);
            X = width > 1 ? (int)Math.Floor((double)(x * 359) / (width - 1)) : 0;
            Y = height > 1 ? (y * -200f / (height - 1) + 100) : 0;
        }

        public PointLCH(int x, float y, int r)
        {
            X = x;
            Y = y;
            Radius = r;            
        }

        /// <summary>
        /// Copies only X, Y and Radius. The clones have no GraphicsPath until UpdatePath is called,
        /// and Focused and Selected are false.
        /// </summary>
        public static List<PointLCH> Clone(List<PointLCH> list)
        {
            List<PointLCH> clone = new List<PointLCH>();
            for (int i = 0; i < list.Count; i++)
            {
                clone.Add(new PointLCH(list[i].X, list[i].Y, list[i].Radius));
            }
            return clone;
        }

        public static void CreateGraphicsPath(List<PointLCH> list, int width, int height)
        {
            for (int i = 0; i < list.Count; i++)
            {
                list[i].UpdatePath(width, height);
            }
        }

        public static void DisposeGraphicsPath(List<PointLCH> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].GraphicsPath != null)
                {
                    list[i].GraphicsPath.Dispose();
                    list[i].GraphicsPath = null;
                }
            }
        }

        public void UpdatePath(int width, int height)
        {
            if (GraphicsPath != null)
                GraphicsPath.Dispose();
            GraphicsPath = new GraphicsPath();
            GraphicsPath.AddEllipse(GetX(width) - 7, GetY(height) - 7, 15, 15);
        }

        public int GetX(int width)
        {
            return (int)Math.Floor((double)X * (width - 1) / 359);            
        }

        public int GetY(int height)
        {
            return (int)Math.Floor((double)(Y - 100) * (height - 1) / -200);
        }

        /// <summary>
        /// Needs an existing GraphicsPath, which is reset and reused rather than replaced.
        /// </summary>
        public void MoveTo(int x, float y, int width, int height)
        {
            X = x;
            Y = y;
            GraphicsPath.Reset();
            GraphicsPath.AddEllipse(GetX(width) - 7, GetY(height) - 7, 15, 15);
        }

        #region Equals GetHashCode
        public override bool Equals(object obj)
        {
            PointLCH p = obj as PointLCH;
            if (p == null)
                return false;
            if (X != p.X)
                return false;
            if (Y != p.Y)
                return false;
            if (Radius != p.Radius)
                return false;
            return true;
        }

        /// <summary>
        /// Equal points have equal X and Y, so they hash alike. The scaled float sum is truncated
        /// to an int.
        /// </summary>
        public override int GetHashCode()
        {
            return (int)(X * 100 + Y * 100);
        }

        /// <summary>
        /// Order matters: lists holding the same points in a different order are unequal.
        /// </summary>
        public static bool Equals(List<PointLCH> p1, List<PointLCH> p2)
        {
            if (p1.Count != p2.Count)
                return false;
            for (int i = 0; i < p1.Count; i++)
            {
                if (!p1[i].Equals(p2[i]))
                    return false;
            }
            return true;
        }
        #endregion
    }
}
