/*
 * Shows a bitmap in a Windows Forms control with zoom, pan and quarter-turn rotation. It draws
 * stored ROIs, an optional tenth grid and a calibration rectangle on top, and turns mouse gestures
 * into ROI shapes in source-image pixels. Painting and hit testing share one transform: client
 * center plus pan, then rotation, then a scale of fit-to-window times zoom, then the image center.
 * OnPaint, ImageToClient and TryClientToImagePoint must therefore change together. Mouse handlers
 * move a small set of flags through press, move and release, and report results through the three
 * events; two plain classes carry calibration inputs and outputs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    /// <summary>
    /// Callers push data in through the Set methods and read view state back through the read-only
    /// properties and events; none of the Set methods raise ViewStateChanged.
    /// </summary>
    internal sealed class LumetraImageViewport : Control
    {
        private new int DeviceDpi => LumetraDpiMetrics.GetDeviceDpi(this);

        /// <summary>
        /// Both zoom limits are multipliers on the fit scale, not absolute pixel ratios: 0.05 is a
        /// twentieth of the fitted size.
        /// </summary>
        private const float MinZoom = 0.05f;
        private const float MaxZoom = 32f;
        /// <summary>
        /// One wheel notch multiplies or divides zoom by 1.1; the zoom buttons in ApplyLocalCommand
        /// use 1.2 instead.
        /// </summary>
        private const float ZoomStep = 1.1f;

        private Bitmap image;
        /// <summary>
        /// Never null: SetRois swaps null for an empty array so the paint loop can always iterate.
        /// </summary>
        private IReadOnlyList<RoiDisplayData> rois = new RoiDisplayData[0];
        private bool gridOverlayEnabled;
        /// <summary>
        /// A zoom of 1 means the rotated image exactly fits the client area.
        /// </summary>
        private float zoomFactor = 1f;
        /// <summary>
        /// Pan is in client pixels and is applied before rotation, so dragging moves the image
        /// along screen axes whatever the rotation.
        /// </summary>
        private PointF panOffset = PointF.Empty;
        /// <summary>
        /// Kept in 0..3; each step rotates another 90 degrees.
        /// </summary>
        private int rotationQuarterTurns;
        private bool draggingPan;
        /// <summary>
        /// The right button either pans or, during polygon collection, finishes the polygon; these
        /// three flags decide which one on release.
        /// </summary>
        private bool rightButtonDown;
        private bool draggingRightPan;
        private bool rightClickCompletesPolygon;
        /// <summary>
        /// Also stays true between polygon clicks so mouse moves keep updating the rubber-band
        /// preview.
        /// </summary>
        private bool draggingRoi;
        private Rectangle? calibrationRoi;
        private bool calibrationRoiSelectionMode;
        private bool collectingPath;
        // Mouse-up reports a single click on Windows, so the press's click count decides a
        // double click.
        private int pressClicks;
        /// <summary>
        /// Held in client coordinates; during a pan it is moved to the last mouse position so each
        /// move adds only its own delta.
        /// </summary>
        private Point dragStart;
        private Point dragCurrent;
        private Point rightButtonStart;
        /// <summary>
        /// Path vertices in image pixels, with consecutive duplicates left out.
        /// </summary>
        private readonly List<Point> gestureVertices = new List<Point>();

        internal DocumentKind DocumentKind { get; set; }
        internal long DocumentVersion { get; set; }
        internal ImageDocumentSnapshot Metadata { get; set; }
        internal RoiToolKind ActiveRoiTool { get; set; }
        internal bool PanMode { get; set; }
        internal bool AllowViewportInteraction { get; set; }
        internal bool AllowRoiInteraction { get; set; }
        internal bool FillRoiInterior { get; set; }
        internal float ZoomFactor { get { return zoomFactor; } }
        internal PointF PanOffset { get { return panOffset; } }
        internal int RotationQuarterTurns { get { return rotationQuarterTurns; } }

        // 현재 포인터가 위치한 유효한 원본 이미지 픽셀을 UI 측으로 전달합니다.
        internal event Action<Point?> PointerImageChanged;
        // 완성된 ROI 도형 정보를 문서 축의 원본 이미지 픽셀로 전달합니다.
        internal event Action<RoiToolKind, Rectangle, IReadOnlyList<Point>> RoiGestureCompleted;
        // 버튼, 휠, 드래그로 변경된 보기 상태를 전달합니다.
        internal event Action<float, PointF, int> ViewStateChanged;

        /// <summary>
        /// ResizeRedraw is needed because the fit scale, and with it the whole picture, depends on
        /// the client size.
        /// </summary>
        internal LumetraImageViewport()
        {
            BackColor = Color.Black;
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
            ActiveRoiTool = RoiToolKind.Rectangle;
            AllowViewportInteraction = true;
            AllowRoiInteraction = true;
            FillRoiInterior = true;
            TabStop = true;
        }

        internal void SetImage(Bitmap value)
        {
            image = value;
            Invalidate();
        }

        internal void SetDisplaySettings(DisplaySettingsSnapshot settings)
        {
            // A null settings object turns the grid off.
            gridOverlayEnabled = settings != null && settings.GridOverlay;
            Invalidate();
        }

        internal void SetRois(IReadOnlyList<RoiDisplayData> value)
        {
            rois = value ?? new RoiDisplayData[0];
            Invalidate();
        }

        internal void SetCalibrationRoi(Rectangle? value)
        {
            calibrationRoi = value;
            Invalidate();
        }

        // 캘리브레이션 WHITE ROI 선택 활성화 여부입니다.
        internal void SetCalibrationRoiSelectionMode(bool active)
        {
            calibrationRoiSelectionMode = active;
            // Dropping any half-drawn gesture stops a pending polygon from being completed under
            // the other mode.
            CancelRoiGesture();
            Invalidate();
        }

        // 현재 화면 크기로 영상과 오버레이를 함께 합성한 비트맵을 돌려줍니다.
        internal Bitmap CaptureWithOverlays()
        {
            // A Bitmap cannot have a zero dimension, so a collapsed control yields null; otherwise
            // the caller owns and must dispose the returned bitmap.
            if (ClientSize.Width < 1 || ClientSize.Height < 1) return null;
            Bitmap frame = new Bitmap(ClientSize.Width, ClientSize.Height);
            using (Graphics graphics = Graphics.FromImage(frame))
            {
                // Calling OnPaint directly reuses the current zoom, pan, rotation and overlays, so
                // the capture matches what the screen shows.
                OnPaint(new PaintEventArgs(graphics, new Rectangle(Point.Empty, frame.Size)));
            }
            return frame;
        }

        /// <summary>
        /// Zoom is clamped and turns are wrapped into 0..3, for example -1 gives 3 and 5 gives 1.
        /// No ViewStateChanged is raised, so applying state reported by that event produces no
        /// further event.
        /// </summary>
        internal void SetViewState(float zoom, PointF pan, int quarterTurns)
        {
            zoomFactor = Math.Max(MinZoom, Math.Min(MaxZoom, zoom));
            panOffset = pan;
            rotationQuarterTurns = ((quarterTurns % 4) + 4) % 4;
            Invalidate();
        }

        /// <summary>
        /// Resets every ROI and right-button flag and releases capture; a left-button pan in
        /// progress is left alone.
        /// </summary>
        internal void CancelRoiGesture()
        {
            draggingRoi = false;
            rightButtonDown = false;
            draggingRightPan = false;
            rightClickCompletesPolygon = false;
            collectingPath = false;
            gestureVertices.Clear();
            Capture = false;
            Invalidate();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape is taken only while a polygon is being collected; every other key, and Escape
            // at other times, goes to the base handling.
            if ((keyData & Keys.KeyCode) == Keys.Escape
                && ActiveRoiTool == RoiToolKind.Polygon
                && collectingPath)
            {
                CancelRoiGesture();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        internal void RefreshCursor()
        {
            // The hand cursor shows only while panning is both possible and allowed.
            Cursor = (PanMode || draggingRightPan) && AllowViewportInteraction
                ? Cursors.Hand
                : Cursors.Default;
        }

        internal void ApplyLocalCommand(ViewportCommand command)
        {
            // Zoom steps by 1.2 and is clamped, so ZoomIn from 1 gives 1.2 and ZoomOut at 0.05
            // stays at 0.05.
            if (command == ViewportCommand.ZoomIn) zoomFactor = Math.Min(MaxZoom, zoomFactor * 1.2f);
            else if (command == ViewportCommand.ZoomOut) zoomFactor = Math.Max(MinZoom, zoomFactor / 1.2f);
            else if (command == ViewportCommand.RotateClockwise) rotationQuarterTurns = (rotationQuarterTurns + 1) % 4;
            else if (command == ViewportCommand.ActualSize)
            {
                // Zoom of 1/fit makes the total scale 1, one image pixel per client pixel: with
                // fit 0.5 the zoom becomes 2. The result is clamped to the zoom range.
                float fit = FitScale();
                zoomFactor = fit > 0f ? Math.Max(MinZoom, Math.Min(MaxZoom, 1f / fit)) : 1f;
                panOffset = PointF.Empty;
            }
            else if (command == ViewportCommand.Fit)
            {
                // Zoom 1 with no pan is the fitted, centered view.
                zoomFactor = 1f;
                panOffset = PointF.Empty;
            }
            Invalidate();
            // The event fires after every command, including one that changed nothing, such as
            // ZoomIn at the maximum.
            if (ViewStateChanged != null) ViewStateChanged(zoomFactor, panOffset, rotationQuarterTurns);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // With no usable image only the placeholder text is drawn, and the transform below is
            // never built.
            if (image == null || image.Width <= 0 || image.Height <= 0)
            {
                DrawEmptyState(e.Graphics);
                return;
            }

            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The saved state is restored at the end so the image transform does not leak into
            // later drawing on the same Graphics.
            GraphicsState state = e.Graphics.Save();
            ApplyImageTransform(e.Graphics);
            // Device DPI relative to logical DPI; it keeps overlay strokes the same physical size
            // on high-DPI screens.
            float dpiScale = DeviceDpi / (float)LumetraDpiMetrics.LogicalDpi;
            // Drawn at its own size in image coordinates; the transform applied just above does
            // all scaling, rotation and placement.
            e.Graphics.DrawImage(image, 0, 0, image.Width, image.Height);

            if (gridOverlayEnabled) DrawGrid(e.Graphics, image.Width, image.Height);

            // 저장된 ROI를 영상 좌표계로 그립니다.
            foreach (RoiDisplayData data in rois)
            {
                RectangleF bounds = data.ImageBounds;
                // Everything here is in image coordinates, so widths are divided by the current
                // scale to stay fixed on screen. With dpiScale 1.5 and scale 0.5 the pen is 6
                // image units, which shows as 3 screen pixels.
                using (Pen pen = new Pen(data.Color, Math.Max(1f, 2f * dpiScale / CurrentScale())))
                {
                    if (data.Tool == RoiToolKind.Point)
                    {
                        // A point ROI is a small marker about one scaled screen pixel wide, and
                        // never under one image pixel when zoomed in.
                        float size = Math.Max(1f, dpiScale / CurrentScale());
                        using (SolidBrush fill = new SolidBrush(Color.FromArgb(190, data.Color)))
                        {
                            e.Graphics.FillRectangle(fill, bounds.X, bounds.Y, size, size);
                        }
                        e.Graphics.DrawRectangle(pen, bounds.X, bounds.Y, size, size);
                    }
                    else if (data.Tool == RoiToolKind.Circle)
                    {
                        if (FillRoiInterior)
                        {
                            using (SolidBrush fill = new SolidBrush(Color.FromArgb(52, data.Color)))
                            {
                                // Widths and heights are raised to at least 1 so a degenerate ROI
                                // still shows.
                                e.Graphics.FillEllipse(fill, bounds.X, bounds.Y, Math.Max(1f, bounds.Width), Math.Max(1f, bounds.Height));
                            }
                        }
                        e.Graphics.DrawEllipse(pen, bounds.X, bounds.Y, Math.Max(1f, bounds.Width), Math.Max(1f, bounds.Height));
                    }
                    else if (data.Vertices.Count > 1)
                    {
                        PointF[] path = new PointF[data.Vertices.Count];
                        for (int i = 0; i < data.Vertices.Count; i++) path[i] = data.Vertices[i];
                        if (data.Tool == RoiToolKind.Polygon && path.Length > 2)
                        {
                            if (FillRoiInterior)
                            {
                                using (SolidBrush fill = new SolidBrush(Color.FromArgb(52, data.Color)))
                                {
                                    e.Graphics.FillPolygon(fill, path);
                                }
                            }
                            e.Graphics.DrawPolygon(pen, path);
                        }
                        else e.Graphics.DrawLines(pen, path);
                    }
                    else
                    {
                        if (FillRoiInterior)
                        {
                            using (SolidBrush fill = new SolidBrush(Color.FromArgb(52, data.Color)))
                            {
                                e.Graphics.FillRectangle(fill, bounds.X, bounds.Y, Math.Max(1f, bounds.Width), Math.Max(1f, bounds.Height));
                            }
                        }
                        e.Graphics.DrawRectangle(pen, bounds.X, bounds.Y, Math.Max(1f, bounds.Width), Math.Max(1f, bounds.Height));
                    }
                }
            }

            if (calibrationRoi.HasValue)
            {
                DrawCalibrationRoi(e.Graphics, calibrationRoi.Value);
            }

            // 드래그 중인 임시 미리보기
            if (draggingRoi && ClientToImage(dragStart).HasValue && ClientToImage(dragCurrent).HasValue)
            {
                Point start = ClientToImage(dragStart).Value;
                Point end = ClientToImage(dragCurrent).Value;
                // In calibration selection mode the preview uses an orange, thicker dashed pen.
                using (Pen pen = new Pen(calibrationRoiSelectionMode ? Color.FromArgb(255, 255, 153, 51) : LumetraTheme.AccentLight,
                    Math.Max(1f, (calibrationRoiSelectionMode ? 2f : 1.5f) * dpiScale / CurrentScale())))
                {
                    pen.DashStyle = DashStyle.Dash;
                    if (calibrationRoiSelectionMode)
                    {
                        // Calibration preview adds a faint fill and a wide dark dashed underlay,
                        // so the orange outline stays visible on both light and dark image areas.
                        Rectangle previewRect = NormalizeRectangle(start, end);
                        using (SolidBrush previewFill = new SolidBrush(Color.FromArgb(35, 255, 153, 51)))
                        {
                            e.Graphics.FillRectangle(previewFill, previewRect);
                        }
                        using (Pen highlight = new Pen(Color.FromArgb(230, 20, 24, 28),
                            Math.Max(2f, 4f * dpiScale / CurrentScale())))
                        {
                            highlight.DashStyle = DashStyle.Dash;
                            e.Graphics.DrawRectangle(highlight, previewRect);
                        }
                    }
                    // The Point tool draws no preview; the path tools draw only while vertices are
                    // being collected.
                    if (ActiveRoiTool == RoiToolKind.Rectangle) e.Graphics.DrawRectangle(pen, NormalizeRectangle(start, end));
                    else if (ActiveRoiTool == RoiToolKind.Circle) e.Graphics.DrawEllipse(pen, NormalizeRectangle(start, end));
                    else if (ActiveRoiTool == RoiToolKind.Line) e.Graphics.DrawLine(pen, start, end);
                    else if (collectingPath && gestureVertices.Count > 0)
                    {
                        // The rubber band is the collected vertices plus the current cursor
                        // position, so a polygon preview closes back through the cursor.
                        PointF[] preview = new PointF[gestureVertices.Count + 1];
                        for (int i = 0; i < gestureVertices.Count; i++) preview[i] = gestureVertices[i];
                        preview[preview.Length - 1] = end;
                        if (ActiveRoiTool == RoiToolKind.Polygon && preview.Length > 2)
                            e.Graphics.DrawPolygon(pen, preview);
                        else if (preview.Length > 1)
                            e.Graphics.DrawLines(pen, preview);
                    }
                }
            }

            e.Graphics.Restore(state);
        }

        /// <summary>
        /// Drawn inside the image transform, so the rectangle is given in image pixels and stroke
        /// and label sizes are divided by the current scale.
        /// </summary>
        private void DrawCalibrationRoi(Graphics graphics, Rectangle rectangle)
        {
            RectangleF bounds = rectangle;
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(28, 255, 153, 51)))
            {
                graphics.FillRectangle(fill, bounds);
            }

            float dpiScale = DeviceDpi / (float)LumetraDpiMetrics.LogicalDpi;
            // A wide dark outline goes under the narrower orange one so the border stands out
            // against any image content.
            using (Pen highlight = new Pen(Color.FromArgb(235, 20, 24, 28),
                Math.Max(3f, 5f * dpiScale / CurrentScale())))
            {
                graphics.DrawRectangle(highlight, bounds.X, bounds.Y, bounds.Width, bounds.Height);
            }

            using (Pen pen = new Pen(Color.FromArgb(255, 255, 153, 51),
                Math.Max(1.5f, 2.5f * dpiScale / CurrentScale())))
            {
                graphics.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width, bounds.Height);
            }

            const string label = "WHITE 기준 ROI";
            using (Font font = new Font("Segoe UI", Math.Max(8f, 10f * dpiScale / CurrentScale()), FontStyle.Bold, GraphicsUnit.Pixel))
            using (SolidBrush textBackground = new SolidBrush(Color.FromArgb(225, 25, 31, 36)))
            using (SolidBrush textBrush = new SolidBrush(Color.FromArgb(255, 255, 190, 120)))
            {
                SizeF labelSize = graphics.MeasureString(label, font);
                // The label box is at least 88 scaled units wide and fits the text plus padding,
                // but is never wider than the ROI itself.
                float labelWidth = Math.Min(
                    Math.Max(labelSize.Width + 10f * dpiScale / CurrentScale(), 88f * dpiScale / CurrentScale()),
                    Math.Max(1f, bounds.Width));
                RectangleF labelBounds = new RectangleF(
                    bounds.X,
                    bounds.Y,
                    labelWidth,
                    Math.Max(labelSize.Height + 4f * dpiScale / CurrentScale(), 16f * dpiScale / CurrentScale()));
                graphics.FillRectangle(textBackground, labelBounds);
                graphics.DrawString(label, font, textBrush, labelBounds.X + 4f * dpiScale / CurrentScale(), labelBounds.Y + 2f * dpiScale / CurrentScale());
            }
        }

        /// <summary>
        /// Draws nine vertical and nine horizontal lines at each tenth of the image, in image
        /// coordinates.
        /// </summary>
        private void DrawGrid(Graphics graphics, int width, int height)
        {
            using (Pen pen = new Pen(Color.FromArgb(100, LumetraTheme.AccentLight), Math.Max(1f, DeviceDpi / (float)LumetraDpiMetrics.LogicalDpi / CurrentScale())))
            {
                for (int i = 1; i < 10; i++)
                {
                    float x = width * i / 10f;
                    float y = height * i / 10f;
                    graphics.DrawLine(pen, x, 0f, x, height);
                    graphics.DrawLine(pen, 0f, y, width, y);
                }
            }
        }

        /// <summary>
        /// Taking focus here is what lets Escape reach ProcessCmdKey and cancel a polygon.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            if (image == null) return;
            if (e.Button == MouseButtons.Right)
            {
                // Decided at press time: a right click finishes the polygon only if the press does
                // not turn into a drag.
                rightClickCompletesPolygon = collectingPath
                    && ActiveRoiTool == RoiToolKind.Polygon
                    && AllowRoiInteraction;
                // When panning is disallowed the right button is still tracked if it can finish a
                // polygon.
                if (!AllowViewportInteraction && !rightClickCompletesPolygon) return;
                rightButtonDown = true;
                draggingRightPan = false;
                rightButtonStart = e.Location;
                dragStart = e.Location;
                Capture = true;
            }
            else if (e.Button == MouseButtons.Left)
            {
                // Pan mode takes the left button ahead of any ROI tool.
                if (PanMode && AllowViewportInteraction)
                {
                    draggingPan = true; dragStart = e.Location; RefreshCursor(); Capture = true;
                }
                else if (AllowRoiInteraction && (ActiveRoiTool == RoiToolKind.Polygon || ActiveRoiTool == RoiToolKind.Curve))
                {
                    // A press outside the image is ignored for path tools, so no vertex is ever
                    // outside the image.
                    Point? p = ClientToImage(e.Location); if (!p.HasValue) return;
                    if (!collectingPath) { gestureVertices.Clear(); collectingPath = true; }
                    // Curve adds the press point at once; Polygon adds a vertex only on release.
                    if (ActiveRoiTool == RoiToolKind.Curve && (gestureVertices.Count == 0 || gestureVertices[gestureVertices.Count - 1] != p.Value)) gestureVertices.Add(p.Value);
                    // Mouse-up always reports one click, so the press's count is kept for the
                    // release to test for a double click.
                    pressClicks = e.Clicks;
                    draggingRoi = true; dragStart = dragCurrent = e.Location; Capture = true; Invalidate();
                }
                else if (AllowRoiInteraction && (ActiveRoiTool == RoiToolKind.Rectangle || ActiveRoiTool == RoiToolKind.Point || ActiveRoiTool == RoiToolKind.Circle || ActiveRoiTool == RoiToolKind.Line))
                {
                    // Shape tools only record the start here; the shape is built and reported on
                    // release.
                    draggingRoi = true; dragStart = dragCurrent = e.Location; Capture = true; Invalidate();
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            RefreshCursor();
            // Reports on every move, with null whenever the cursor is outside the image.
            if (PointerImageChanged != null) PointerImageChanged(ClientToImage(e.Location));
            if (rightButtonDown)
            {
                if (!draggingRightPan && AllowViewportInteraction)
                {
                    // The right button becomes a pan only after leaving a DragSize box centered on
                    // the press point; with a 4 by 4 size, that means moving about two pixels
                    // away.
                    Size threshold = SystemInformation.DragSize;
                    Rectangle dragArea = new Rectangle(
                        rightButtonStart.X - threshold.Width / 2,
                        rightButtonStart.Y - threshold.Height / 2,
                        Math.Max(1, threshold.Width), Math.Max(1, threshold.Height));
                    if (!dragArea.Contains(e.Location))
                    {
                        draggingRightPan = true;
                        // Once the press has become a pan, releasing it no longer finishes the
                        // polygon.
                        rightClickCompletesPolygon = false;
                    }
                }
                if (draggingRightPan)
                {
                    // Adds the movement since the last event, then resets dragStart, so the pan
                    // follows the cursor exactly.
                    panOffset = new PointF(panOffset.X + e.X - dragStart.X, panOffset.Y + e.Y - dragStart.Y);
                    dragStart = e.Location;
                    Cursor = Cursors.Hand;
                    Invalidate();
                }
            }
            else if (draggingPan)
            {
                panOffset = new PointF(panOffset.X + e.X - dragStart.X, panOffset.Y + e.Y - dragStart.Y);
                dragStart = e.Location; Invalidate();
            }
            else if (draggingRoi)
            {
                dragCurrent = e.Location;
                // Curve sampling keeps every distinct pixel the cursor crosses inside the image.
                if (collectingPath && ActiveRoiTool == RoiToolKind.Curve)
                {
                    Point? p = ClientToImage(e.Location);
                    if (p.HasValue && (gestureVertices.Count == 0 || gestureVertices[gestureVertices.Count - 1] != p.Value))
                        gestureVertices.Add(p.Value);
                }
                Invalidate();
            }
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); RefreshCursor(); }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            Cursor = draggingRightPan ? Cursors.Hand : Cursors.Default;
            // While a drag holds capture the pointer is still tracked, so the readout is cleared
            // only when no drag is active.
            if (!draggingPan && !draggingRightPan && !draggingRoi && PointerImageChanged != null)
                PointerImageChanged(null);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Right && rightButtonDown)
            {
                bool wasPanning = draggingRightPan;
                bool completePolygon = rightClickCompletesPolygon && !wasPanning;
                rightButtonDown = false;
                draggingRightPan = false;
                rightClickCompletesPolygon = false;
                // Capture is kept while a polygon is still open so the next clicks and moves keep
                // coming here.
                Capture = collectingPath && ActiveRoiTool == RoiToolKind.Polygon;
                RefreshCursor();
                if (wasPanning)
                {
                    if (ViewStateChanged != null)
                        ViewStateChanged(zoomFactor, panOffset, rotationQuarterTurns);
                }
                else if (completePolygon)
                {
                    CompletePathGesture();
                }
                return;
            }

            if (e.Button != MouseButtons.Left) return;
            // Capture is released first; the open-polygon branch below takes it back.
            Capture = false;
            if (draggingPan)
            {
                draggingPan = false; RefreshCursor();
                if (ViewStateChanged != null) ViewStateChanged(zoomFactor, panOffset, rotationQuarterTurns);
                return;
            }
            if (!draggingRoi) return;
            dragCurrent = e.Location;
            // Releasing outside the image gives null, so no shape is reported; a shape drag just
            // ends, and an open path stays open.
            Point? start = ClientToImage(dragStart), end = ClientToImage(dragCurrent);
            if (start.HasValue && end.HasValue)
            {
                if (collectingPath)
                {
                    // The release point is the new vertex, skipped when it repeats the last one,
                    // as on the second release of a double click.
                    if (gestureVertices.Count == 0 || gestureVertices[gestureVertices.Count - 1] != end.Value)
                        gestureVertices.Add(end.Value);
                    // Curve finishes on its first release; Polygon finishes when the release ends
                    // a press whose click count is two or more.
                    if (ActiveRoiTool == RoiToolKind.Curve || pressClicks >= 2)
                    {
                        CompletePathGesture();
                        return;
                    }
                    // The polygon stays open: drag state and capture are kept so the preview
                    // follows the cursor to the next click.
                    draggingRoi = true;
                    Capture = true;
                    Invalidate();
                    return;
                }

                draggingRoi = false;
                // Point yields a 1 by 1 rectangle at the press pixel. The other shapes use the
                // inclusive box between press and release, and Line also passes its two ends as
                // vertices.
                Rectangle bounds = ActiveRoiTool == RoiToolKind.Point ? new Rectangle(start.Value.X, start.Value.Y, 1, 1) : NormalizeRectangle(start.Value, end.Value);
                List<Point> vertices = new List<Point>();
                if (ActiveRoiTool == RoiToolKind.Line) { vertices.Add(start.Value); vertices.Add(end.Value); }
                if (RoiGestureCompleted != null) RoiGestureCompleted(ActiveRoiTool, bounds, vertices);
            }
            // Also ends a non-path drag whose release fell outside the image.
            if (!collectingPath) draggingRoi = false;
            Invalidate();
        }

        /// <summary>
        /// Polygon needs three vertices and Curve two; shorter paths are dropped without an event.
        /// The event gets a copy because the list is cleared right after.
        /// </summary>
        private void CompletePathGesture()
        {
            if (!collectingPath) return;
            collectingPath = false; draggingRoi = false; Capture = false;
            if ((ActiveRoiTool == RoiToolKind.Polygon && gestureVertices.Count >= 3) || (ActiveRoiTool == RoiToolKind.Curve && gestureVertices.Count >= 2))
            {
                Rectangle bounds = GetVertexBounds(gestureVertices);
                if (RoiGestureCompleted != null) RoiGestureCompleted(ActiveRoiTool, bounds, new List<Point>(gestureVertices));
            }
            gestureVertices.Clear(); Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!AllowViewportInteraction || image == null) return;
            float next = e.Delta > 0
                ? Math.Min(MaxZoom, zoomFactor * ZoomStep)
                : Math.Max(MinZoom, zoomFactor / ZoomStep);
            // At a zoom limit the next value equals the current one, so nothing repaints and no
            // event fires.
            if (Math.Abs(next - zoomFactor) < 0.00001f) return;

            PointF imagePoint;
            if (TryClientToImagePoint(e.Location, out imagePoint))
            {
                // Computes where the image point under the cursor would land at the new scale with
                // no pan; setting the pan to the difference keeps that point under the cursor.
                // With the cursor at (300,200) and the unpanned point at (340,230), the pan
                // becomes (-40,-30).
                PointF newPos = ImageToClient(imagePoint, Math.Max(0.0001f, FitScale() * next), PointF.Empty);
                panOffset = new PointF(e.X - newPos.X, e.Y - newPos.Y);
            }
            zoomFactor = next; Invalidate();
            if (ViewStateChanged != null) ViewStateChanged(zoomFactor, panOffset, rotationQuarterTurns);
        }

        /// <summary>
        /// Builds the same matrix as ApplyImageTransform, but with a caller-chosen scale and pan.
        /// </summary>
        private PointF ImageToClient(PointF imagePoint, float scale, PointF pan)
        {
            using (Matrix matrix = new Matrix())
            {
                matrix.Translate(ClientSize.Width / 2f + pan.X, ClientSize.Height / 2f + pan.Y);
                matrix.Rotate(rotationQuarterTurns * 90f);
                matrix.Scale(scale, scale);
                matrix.Translate(-image.Width / 2f, -image.Height / 2f);
                PointF[] points = new PointF[] { imagePoint };
                matrix.TransformPoints(points);
                return points[0];
            }
        }

        /// <summary>
        /// GDI+ prepends each call, so points go through these steps in reverse: centered on the
        /// origin, scaled, rotated, then moved to the client center plus pan.
        /// </summary>
        private void ApplyImageTransform(Graphics graphics)
        {
            float scale = CurrentScale();
            graphics.TranslateTransform(ClientSize.Width / 2f + panOffset.X, ClientSize.Height / 2f + panOffset.Y);
            graphics.RotateTransform(rotationQuarterTurns * 90f);
            graphics.ScaleTransform(scale, scale);
            graphics.TranslateTransform(-image.Width / 2f, -image.Height / 2f);
        }

        /// <summary>
        /// The floor keeps the matrix invertible and the overlay widths, which divide by this
        /// value, finite.
        /// </summary>
        private float CurrentScale() { return Math.Max(0.0001f, FitScale() * zoomFactor); }

        /// <summary>
        /// Fits the image as it appears after rotation. A 1600 by 1200 image in an 800 by 600
        /// client fits at 0.5; after one quarter turn it counts as 1200 by 1600 and fits at
        /// min(0.667, 0.375) = 0.375.
        /// </summary>
        private float FitScale()
        {
            if (image == null || image.Width <= 0 || image.Height <= 0) return 1f;
            bool rotated = rotationQuarterTurns % 2 != 0;
            float imageWidth = rotated ? image.Height : image.Width;
            float imageHeight = rotated ? image.Width : image.Height;
            // Client sizes are raised to at least 1 so a collapsed control still gives a positive
            // scale.
            return Math.Min(Math.Max(1f, ClientSize.Width) / imageWidth, Math.Max(1f, ClientSize.Height) / imageHeight);
        }

        private Point? ClientToImage(Point clientPoint)
        {
            PointF point;
            if (!TryClientToImagePoint(clientPoint, out point)) return null;
            // Floor rather than truncation, so -0.5 becomes -1 and is rejected instead of being
            // read as pixel 0.
            int x = (int)Math.Floor(point.X), y = (int)Math.Floor(point.Y);
            if (x < 0 || y < 0 || x >= image.Width || y >= image.Height) return null;
            return new Point(x, y);
        }

        /// <summary>
        /// Returns an unclamped, fractional image position, possibly outside the image, by
        /// inverting the paint transform.
        /// </summary>
        private bool TryClientToImagePoint(Point clientPoint, out PointF imagePoint)
        {
            imagePoint = PointF.Empty;
            if (image == null) return false;
            using (Matrix matrix = new Matrix())
            {
                matrix.Translate(ClientSize.Width / 2f + panOffset.X, ClientSize.Height / 2f + panOffset.Y);
                matrix.Rotate(rotationQuarterTurns * 90f);
                float scale = CurrentScale();
                matrix.Scale(scale, scale);
                matrix.Translate(-image.Width / 2f, -image.Height / 2f);
                matrix.Invert();
                PointF[] points = new PointF[] { clientPoint };
                matrix.TransformPoints(points);
                imagePoint = points[0];
                return true;
            }
        }

        /// <summary>
        /// Inclusive box over both pixels: (5,8) and (2,3) give left 2, top 3, width 4 and height
        /// 6.
        /// </summary>
        private static Rectangle NormalizeRectangle(Point first, Point second)
        {
            int left = Math.Min(first.X, second.X), top = Math.Min(first.Y, second.Y);
            return new Rectangle(left, top, Math.Abs(first.X - second.X) + 1, Math.Abs(first.Y - second.Y) + 1);
        }

        /// <summary>
        /// Inclusive bounds of all points, at least 1 by 1; an empty or null list gives
        /// Rectangle.Empty.
        /// </summary>
        private static Rectangle GetVertexBounds(IList<Point> points)
        {
            if (points == null || points.Count == 0) return Rectangle.Empty;
            int minX = points[0].X, maxX = points[0].X, minY = points[0].Y, maxY = points[0].Y;
            for (int i = 1; i < points.Count; i++) { minX = Math.Min(minX, points[i].X); maxX = Math.Max(maxX, points[i].X); minY = Math.Min(minY, points[i].Y); maxY = Math.Max(maxY, points[i].Y); }
            return new Rectangle(minX, minY, Math.Max(1, maxX - minX + 1), Math.Max(1, maxY - minY + 1));
        }

        private void DrawEmptyState(Graphics graphics)
        {
            // The title sits just above the vertical middle and the hint just below, each centered
            // horizontally.
            using (Font title = new Font("Segoe UI", 11f, FontStyle.Bold), body = new Font("Segoe UI", 8.5f))
            {
                Size titleSize = TextRenderer.MeasureText("표시할 영상이 없습니다", title);
                Size bodySize = TextRenderer.MeasureText("파일을 열면 선택 문서의 영상이 이 영역에 표시됩니다.", body);
                int titleY = ClientSize.Height / 2;
                TextRenderer.DrawText(graphics, "표시할 영상이 없습니다", title,
                    new Point((ClientSize.Width - titleSize.Width) / 2, titleY - 24), LumetraTheme.MutedText);
                TextRenderer.DrawText(graphics, "파일을 열면 선택 문서의 영상이 이 영역에 표시됩니다.", body,
                    new Point((ClientSize.Width - bodySize.Width) / 2, titleY + 2), Color.FromArgb(120, LumetraTheme.MutedText));
            }
        }
    }

    /// <summary>
    /// Groups the inputs of a calibration run: sample, dark and white loaders, an optional in-scene
    /// reference rectangle, a reference mode and reflectance, an output path and display band
    /// indices.
    /// </summary>
    internal sealed class LumetraCalibrationRequest
    {
        internal EnviLoader Sample { get; set; }
        internal EnviLoader Dark { get; set; }
        internal EnviLoader White { get; set; }
        internal Rectangle? InSceneReference { get; set; }
        internal CalibrationReferenceMode Mode { get; set; }
        internal double ReferenceReflectance { get; set; }
        internal ReferenceSpectrum ReferenceSpectrum { get; set; }
        internal string OutputDataPath { get; set; }
        internal int RedBand { get; set; }
        internal int GreenBand { get; set; }
        internal int BlueBand { get; set; }
        internal DisplaySettings DisplaySettings { get; set; }
    }

    /// <summary>
    /// Owns the preview bitmap and the loader's memory map until Dispose releases them.
    /// </summary>
    internal sealed class LumetraCalibrationResult
    {
        internal EnviLoader Loader { get; set; }
        internal Bitmap Preview { get; set; }
        internal string HeaderPath { get; set; }
        internal string DataPath { get; set; }
        internal int RedBand { get; set; }
        internal int GreenBand { get; set; }
        internal int BlueBand { get; set; }

        /// <summary>
        /// Each field is nulled after release, so a second call does nothing.
        /// </summary>
        internal void Dispose()
        {
            if (Preview != null) { Preview.Dispose(); Preview = null; }
            if (Loader != null) { Loader.CloseMemoryMap(); Loader = null; }
        }
    }
}
