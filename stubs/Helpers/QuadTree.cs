// Replacement for the Kyle0654.Components quad tree the scripts name: items at (x, y) positions,
// found by the rectangle they lie in.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Kyle0654.Components
{
    /// <summary>A rectangle given by its left, top, right and bottom edges, in either vertical order.</summary>
    public class FRect
    {
        public float Left, Top, Right, Bottom;
        public FRect(float left, float top, float right, float bottom) { Update(left, top, right, bottom); }
        public void Update(float left, float top, float right, float bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
        float MinX { get { return Math.Min(Left, Right); } }
        float MaxX { get { return Math.Max(Left, Right); } }
        float MinY { get { return Math.Min(Top, Bottom); } }
        float MaxY { get { return Math.Max(Top, Bottom); } }
        public bool Contains(Vector2 p) { return p.x >= MinX && p.x <= MaxX && p.y >= MinY && p.y <= MaxY; }
        public bool Intersects(FRect o) { return MinX <= o.MaxX && MaxX >= o.MinX && MinY <= o.MaxY && MaxY >= o.MinY; }
        internal FRect Quarter(int i)
        {
            float midX = (MinX + MaxX) / 2, midY = (MinY + MaxY) / 2;
            return new FRect((i & 1) == 0 ? MinX : midX, (i & 2) == 0 ? MinY : midY, (i & 1) == 0 ? midX : MaxX, (i & 2) == 0 ? midY : MaxY);
        }
    }

    public class QuadTreePositionItem<T>
    {
        public QuadTreePositionItem(T parent, Vector2 position)
        {
            Parent = parent;
            Position = position;
        }
        public T Parent { get; private set; }
        public Vector2 Position { get; private set; }
    }

    /// <summary>A node splits into four once it holds more than maxItems; items outside the world stay at the root.</summary>
    public class QuadTree<T>
    {
        readonly FRect rect;
        readonly int maxItems;
        readonly List<QuadTreePositionItem<T>> items = new List<QuadTreePositionItem<T>>();
        QuadTree<T>[] children;

        public QuadTree(FRect worldRect, int maxItems)
        {
            rect = worldRect;
            this.maxItems = maxItems;
        }

        public void Insert(QuadTreePositionItem<T> item)
        {
            if (children != null)
            {
                QuadTree<T> child = Array.Find(children, c => c.rect.Contains(item.Position));
                if (child != null)
                {
                    child.Insert(item);
                    return;
                }
            }
            items.Add(item);
            if (children == null && items.Count > maxItems && Math.Abs(rect.Right - rect.Left) > 1f)
            {
                children = new QuadTree<T>[4];
                for (int i = 0; i < 4; i++) children[i] = new QuadTree<T>(rect.Quarter(i), maxItems);
                List<QuadTreePositionItem<T>> held = new List<QuadTreePositionItem<T>>(items);
                items.Clear();
                foreach (QuadTreePositionItem<T> h in held) Insert(h);
            }
        }

        public bool Remove(QuadTreePositionItem<T> item)
        {
            if (items.Remove(item)) return true;
            return children != null && Array.Exists(children, c => c.Remove(item));
        }

        /// <summary>Adds the items whose position lies in the rectangle.</summary>
        public void GetItems(FRect searchRect, ref List<QuadTreePositionItem<T>> found)
        {
            foreach (QuadTreePositionItem<T> item in items)
            {
                if (searchRect.Contains(item.Position)) found.Add(item);
            }
            if (children == null) return;
            foreach (QuadTree<T> child in children)
            {
                if (child.rect.Intersects(searchRect)) child.GetItems(searchRect, ref found);
            }
        }
    }
}
