/*
 * Maps a point to the id of a rectangle: rectangles are kept in insertion order, and GetImageId
 * returns the first whose bounds contain the point, edges included, or -1 when none does.
 */
using System.Collections.Generic;

namespace ValnoZa.General
{
    public class ImageMap
    {
        private class Image
        {
            public Image(int id, int lx, int ty, int rx, int by)
            {
                Id = id; LeftX = lx; TopY = ty; RightX = rx; BottomY = by;
            }
            public int Id { get; }
            public int LeftX { get; }
            public int TopY { get; }
            public int RightX { get; }
            public int BottomY { get; }
        }
        private List<Image> m_images;

        public ImageMap()
        {
            m_images = new List<Image>();
        }
        public void AddImage(int id, int lx, int ty, int rx, int by)
        {
            Image image = new Image(id, lx, ty, rx, by);
            m_images.Add(image);
        }
        public int GetImageId(int x, int y)
        {
            int retval = -1;

            foreach(Image image in m_images)
            {
                // Bounds are inclusive, so for a rectangle spanning 0..10 by 0..10 the point (10,
                // 10) matches; with overlaps the one added earlier wins.
                if(x >= image.LeftX && x <= image.RightX && y >= image.TopY && y <= image.BottomY)
                {
                    retval = image.Id;
                    break;
                }
            }

            return retval;
        }
    }
}
