/*
 * Plain data holder for one RoiItem: its vertex points, RoiType, image rectangle, display color
 * and an optional valid pixel count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

using Lumetra_workspace.Diagnostics;
namespace Lumetra_workspace
{
    public class RoiItem
    {
        /// <summary>
        /// Starts as an empty list, so a new item never has null Vertices unless a caller sets it.
        /// </summary>
        public List<Point> Vertices { get; set; } = new List<Point>();
        public RoiType Type { get; set; }
        public Rectangle ImageRect { get; set; }
        public Color DisplayColor { get; set; }
        public int? ValidPixelCount { get; set; }
    }
}
