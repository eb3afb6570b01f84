/*
 * Draws a grid of strings between square brackets and returns it as an image.
 * CalculateMatrixLayout measures every cell with a TextBlock to size the columns and rows.
 * CreateMatrixCanvas places centered TextBlocks and six bracket Lines on a Canvas, and
 * RenderCanvasToImageAsync rasterizes that Canvas with RenderTargetBitmap. The layout object
 * carries sizes, offsets and font size from measuring to drawing, and both stages use the same
 * font family and size so the centering agrees. Failures turn into a blank 60 by 30
 * WriteableBitmap, or null.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace QuadeLia.Extensions.Math;

public static class MatrixImageRenderer
{
    /// <summary>
    /// The font size is scaled before measuring, e.g. 21 with factor 1.25 gives 26.25. An empty or
    /// null matrix, a non-positive total size, a canvas with no children, a null render result or
    /// an exception each give the error image instead of throwing.
    /// </summary>
    public static async Task<ImageSource?> CreateMatrixImageAsync(string[][] matrix, double fontSize = 21, double textScaleFactor = 1.0)
    {
        try
        {
            if (matrix == null || matrix.Length == 0)
            {
                return await CreateErrorImageAsync();
            }

            double actualFontSize = fontSize * textScaleFactor;
            MatrixLayoutInfo layoutInfo = CalculateMatrixLayout(matrix, actualFontSize);

            if (layoutInfo.TotalWidth <= 0 || layoutInfo.TotalHeight <= 0)
            {
                return await CreateErrorImageAsync();
            }

            Canvas? canvas = CreateMatrixCanvas(matrix, layoutInfo);
            if (canvas == null || canvas.Children.Count == 0)
            {
                return await CreateErrorImageAsync();
            }

            ImageSource? result = await RenderCanvasToImageAsync(canvas, layoutInfo);

            if (result != null)
            {
                return result;
            }
            else
            {
                return await CreateErrorImageAsync();
            }
        }
        catch (Exception ex)
        {
            // The exception is discarded, so callers see only the error image.
            _ = ex;
            return await CreateErrorImageAsync();
        }
    }

    public static async Task<ImageSource?> CreateMatrixImageAsync(List<List<string>> matrix, double fontSize = 21, double textScaleFactor = 1.0)
    {
        try
        {
            if (matrix == null || matrix.Count == 0)
            {
                return await CreateErrorImageAsync();
            }

            // Each inner list becomes an array; a null row stays null and is skipped during layout
            // and drawing.
            string[][] matrixArray = [.. matrix.Select(row => row?.ToArray()!)];

            return await CreateMatrixImageAsync(matrixArray, fontSize, textScaleFactor);
        }
        catch (Exception ex)
        {
            _ = ex;
            return await CreateErrorImageAsync();
        }
    }

    /// <summary>
    /// Holds the layout for one call: a width per column, a height per row, the left and top offset
    /// of each, the overall canvas size and the scaled font size.
    /// </summary>
    private class MatrixLayoutInfo
    {
        public double TotalWidth { get; set; }
        public double TotalHeight { get; set; }
        public List<double> ColumnWidths { get; set; } = [];
        public List<double> RowHeights { get; set; } = [];
        public List<double> XPositions { get; set; } = [];
        public List<double> YPositions { get; set; } = [];
        public double FontSize { get; set; }
    }

    private static MatrixLayoutInfo CalculateMatrixLayout(string[][] matrix, double fontSize)
    {
        MatrixLayoutInfo layoutInfo = new MatrixLayoutInfo();
        layoutInfo.FontSize = fontSize;
        int rows = matrix.Length;
        // The column count comes from the first row only. A longer row is cut to this count, a
        // shorter row draws only the cells it has, and a null first row gives zero columns.
        int cols = matrix[0]?.Length ?? 0;

        layoutInfo.ColumnWidths = [.. Enumerable.Repeat(0.0, cols)];
        layoutInfo.RowHeights = [.. Enumerable.Repeat(0.0, rows)];

        // Each column width is the widest measured cell in that column and each row height the
        // tallest cell in that row; null rows keep height 0.
        for (int i = 0; i < rows; i++)
        {
            string[]? row = matrix[i];
            if (row == null)
            {
                continue;
            }

            for (int j = 0; j < System.Math.Min(cols, row.Length); j++)
            {
                string? element = row[j];
                string text = element ?? "";

                Size textSize = MeasureTextSize(text, fontSize);

                layoutInfo.ColumnWidths[j] = System.Math.Max(layoutInfo.ColumnWidths[j], textSize.Width);
                layoutInfo.RowHeights[i] = System.Math.Max(layoutInfo.RowHeights[i], textSize.Height);
            }
        }

        layoutInfo.XPositions = [];
        // Columns start after the padding and the bracket width; e.g. column widths 20 and 30 give
        // X positions 13 and 48 and leave currentX at 93.
        double currentX = MatrixImageRenderer.Config.CellPadding + MatrixImageRenderer.Config.BracketWidth;
        for (int j = 0; j < cols; j++)
        {
            layoutInfo.XPositions.Add(currentX);
            currentX += layoutInfo.ColumnWidths[j] + MatrixImageRenderer.Config.ElementSpacing;
        }

        layoutInfo.YPositions = [];
        double currentY = MatrixImageRenderer.Config.CellPadding;
        for (int i = 0; i < rows; i++)
        {
            layoutInfo.YPositions.Add(currentY);
            currentY += layoutInfo.RowHeights[i] + MatrixImageRenderer.Config.RowSpacing;
        }

        // The spacing added after the last column or row is taken back off. For the example the
        // width is 93 - 15 + 10 + 3 = 91; two rows of height 25 give Y positions 10 and 43 and a
        // height of 76 - 8 + 20 = 88.
        layoutInfo.TotalWidth = currentX - MatrixImageRenderer.Config.ElementSpacing + MatrixImageRenderer.Config.CellPadding + MatrixImageRenderer.Config.BracketWidth;
        layoutInfo.TotalHeight = currentY - MatrixImageRenderer.Config.RowSpacing + MatrixImageRenderer.Config.CellPadding * 2;

        return layoutInfo;
    }

    private static Size MeasureTextSize(string text, double fontSize)
    {
        try
        {
            if (string.IsNullOrEmpty(text))
            {
                // Empty text still gets a nominal size, e.g. 10.5 by 25.2 at font size 21, so an
                // all-empty column or row keeps some room.
                return new Size(fontSize * 0.5, fontSize * 1.2);
            }

            TextBlock? measureBlock = new TextBlock
            {
                Text = text,
                FontFamily = new FontFamily("Times New Roman"),
                FontSize = System.Math.Max(1.0, fontSize)
            };

            measureBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            Size result = measureBlock.DesiredSize;

            if (result.Width <= 0 || result.Height <= 0 ||
                double.IsInfinity(result.Width) || double.IsInfinity(result.Height))
            {
                // A zero or infinite measurement, or an exception, is replaced by 0.6 by 1.2 times
                // the font size.
                return new Size(fontSize * 0.6, fontSize * 1.2);
            }

            return result;
        }
        catch (Exception)
        {
            return new Size(fontSize * 0.6, fontSize * 1.2);
        }
    }

    private static Canvas CreateMatrixCanvas(string[][] matrix, MatrixLayoutInfo layoutInfo)
    {
        Canvas canvas = new Canvas
        {
            Width = layoutInfo.TotalWidth,
            Height = layoutInfo.TotalHeight,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent)
        };

        // Text is added before the brackets, so the bracket Lines come later in the child list and
        // draw over the text where they overlap.
        DrawMatrixElements(canvas, matrix, layoutInfo);
        DrawBrackets(canvas, layoutInfo);
        return canvas;
    }

    private static void DrawBrackets(Canvas canvas, MatrixLayoutInfo layoutInfo)
    {
        SolidColorBrush brush = new SolidColorBrush(Microsoft.UI.Colors.Black);
        // The brackets run from the top padding down to TotalHeight minus twice the padding; for
        // the 88-high example that is y 10 to 78.
        double height = layoutInfo.TotalHeight - MatrixImageRenderer.Config.CellPadding * 2;
        double y1 = MatrixImageRenderer.Config.CellPadding;
        double y2 = y1 + height;

        // Constant small inset from the canvas edge
        double distance = 1.5;
        // Each bracket is a vertical Line with a 6-unit horizontal limb at the top and bottom
        // pointing inward, placed 1.5 units in from its canvas edge.
        double limbLength = 6;

        // Left Bracket
        Line h1Left = new Line { X1 = distance, Y1 = y1, X2 = distance + limbLength, Y2 = y1, Stroke = brush, StrokeThickness = MatrixImageRenderer.Config.BracketThickness };
        canvas.Children.Add(h1Left);

        Line vLeft = new Line { X1 = distance, Y1 = y1, X2 = distance, Y2 = y2, Stroke = brush, StrokeThickness = MatrixImageRenderer.Config.BracketThickness };
        canvas.Children.Add(vLeft);

        Line h2Left = new Line { X1 = distance, Y1 = y2, X2 = distance + limbLength, Y2 = y2, Stroke = brush, StrokeThickness = MatrixImageRenderer.Config.BracketThickness };
        canvas.Children.Add(h2Left);

        // Right Bracket
        double rightX = layoutInfo.TotalWidth - distance;
        Line h1Right = new Line { X1 = rightX - limbLength, Y1 = y1, X2 = rightX, Y2 = y1, Stroke = brush, StrokeThickness = MatrixImageRenderer.Config.BracketThickness };
        canvas.Children.Add(h1Right);

        Line vRight = new Line { X1 = rightX, Y1 = y1, X2 = rightX, Y2 = y2, Stroke = brush, StrokeThickness = MatrixImageRenderer.Config.BracketThickness };
        canvas.Children.Add(vRight);

        Line h2Right = new Line { X1 = rightX - limbLength, Y1 = y2, X2 = rightX, Y2 = y2, Stroke = brush, StrokeThickness = MatrixImageRenderer.Config.BracketThickness };
        canvas.Children.Add(h2Right);
    }

    private static void DrawMatrixElements(Canvas canvas, string[][] matrix, MatrixLayoutInfo layoutInfo)
    {
        for (int i = 0; i < matrix.Length; i++)
        {
            string[]? row = matrix[i];
            if (row == null)
            {
                continue;
            }

            // The loop bound is the column count from the layout, so cells beyond the first row's
            // length are not drawn.
            for (int j = 0; j < System.Math.Min(layoutInfo.ColumnWidths.Count, row.Length); j++)
            {
                string? element = row[j];
                string text = element ?? "";

                // Each cell is measured again to center its text in its column and row; e.g. text
                // 20 wide in a column 30 wide at X 48 is placed at 53.
                Size textSize = MeasureTextSize(text, layoutInfo.FontSize);

                double centerX = layoutInfo.XPositions[j] + (layoutInfo.ColumnWidths[j] - textSize.Width) / 2;
                double centerY = layoutInfo.YPositions[i] + (layoutInfo.RowHeights[i] - textSize.Height) / 2;

                TextBlock textBlock = new TextBlock
                {
                    Text = text,
                    FontFamily = new FontFamily("Times New Roman"),
                    FontSize = layoutInfo.FontSize,
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.Black)
                };

                Canvas.SetLeft(textBlock, centerX);
                Canvas.SetTop(textBlock, centerY);

                canvas.Children.Add(textBlock);
            }
        }
    }

    private static async Task<ImageSource?> RenderCanvasToImageAsync(Canvas canvas, MatrixLayoutInfo layoutInfo)
    {
        try
        {
            // On a thread that owns a dispatcher with access, rendering starts directly.
            // RenderCanvasToImageSync reports its result through the TaskCompletionSource, so
            // awaiting that Task waits for RenderAsync to finish.
            Microsoft.UI.Dispatching.DispatcherQueue? currentDispatcher = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();

            if (currentDispatcher != null && currentDispatcher.HasThreadAccess)
            {
                TaskCompletionSource<ImageSource?> tcs = new TaskCompletionSource<ImageSource?>();
                RenderCanvasToImageSync(canvas, layoutInfo, tcs);
                return await tcs.Task;
            }

            TaskCompletionSource<ImageSource?> tcs2 = new TaskCompletionSource<ImageSource?>();

            Microsoft.UI.Dispatching.DispatcherQueue? dispatcher = currentDispatcher
                ?? Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();

            if (dispatcher != null)
            {
                // Otherwise rendering is queued onto the dispatcher and awaited the same way; with
                // no dispatcher at all it starts on the current thread.
                _ = dispatcher.TryEnqueue(() =>
                {
                    RenderCanvasToImageSync(canvas, layoutInfo, tcs2);
                });

                return await tcs2.Task;
            }

            TaskCompletionSource<ImageSource?> directTask = new TaskCompletionSource<ImageSource?>();

            RenderCanvasToImageSync(canvas, layoutInfo, directTask);

            return await directTask.Task;
        }
        catch (Exception)
        {
            return CreateSimpleFallbackImage();
        }
    }

    /// <summary>
    /// Because this method is async void it cannot be awaited. It hands back the rendered bitmap or
    /// the fallback image only by setting the result on the given TaskCompletionSource.
    /// </summary>
    private static async void RenderCanvasToImageSync(Canvas canvas, MatrixLayoutInfo layoutInfo, TaskCompletionSource<ImageSource?> tcs)
    {
        try
        {
            if (layoutInfo.TotalWidth <= 0 || layoutInfo.TotalHeight <= 0)
            {
                tcs.SetResult(CreateSimpleFallbackImage());
                return;
            }

            RenderTargetBitmap renderBitmap = new RenderTargetBitmap();

            // Each side is at least 10, and the pixel size passed to RenderAsync is rounded up,
            // e.g. 91.2 becomes 92.
            double width = System.Math.Max(10, layoutInfo.TotalWidth);
            double height = System.Math.Max(10, layoutInfo.TotalHeight);

            canvas.Width = width;
            canvas.Height = height;

            // The canvas is measured, arranged and updated at its final size before rendering, so
            // its children have positions and sizes when they are drawn.
            canvas.Measure(new Size(width, height));
            canvas.Arrange(new Rect(0, 0, width, height));
            canvas.UpdateLayout();

            await renderBitmap.RenderAsync(canvas, (int)System.Math.Ceiling(width), (int)System.Math.Ceiling(height));

            tcs.SetResult(renderBitmap);
        }
        catch (Exception)
        {
            tcs.SetResult(CreateSimpleFallbackImage());
        }
    }

    /// <summary>
    /// Wraps the fallback image in an already completed Task so the failure paths can be awaited
    /// like the render path.
    /// </summary>
    private static Task<ImageSource?> CreateErrorImageAsync()
    {
        try
        {
            ImageSource? errorImage = CreateSimpleFallbackImage();
            return Task.FromResult(errorImage);
        }
        catch (Exception)
        {
            return Task.FromResult<ImageSource?>(null);
        }
    }

    private static ImageSource? CreateSimpleFallbackImage()
    {
        try
        {
            // Creates a fixed 60 by 30 bitmap with nothing drawn on it; null is returned if it
            // cannot be created.
            return new WriteableBitmap(60, 30);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static double GetGlobalTextScaleFactor()
    {
        try
        {
            // The app's text size slider value is read as a percentage, e.g. 125 gives a factor of
            // 1.25, and any exception gives 1.0.
            double textSizePercentage = App.GeneralTextSizeSliderValue;
            return textSizePercentage / 100.0;
        }
        catch (Exception)
        {
            return 1.0;
        }
    }

    /// <summary>
    /// These overloads apply the app-wide text scale, then call the matching CreateMatrixImageAsync
    /// overload.
    /// </summary>
    public static async Task<ImageSource?> CreateMatrixImageWithGlobalScaleAsync(string[][] matrix, double fontSize = 21)
    {
        double textScaleFactor = GetGlobalTextScaleFactor();
        return await CreateMatrixImageAsync(matrix, fontSize, textScaleFactor);
    }

    public static async Task<ImageSource?> CreateMatrixImageWithGlobalScaleAsync(List<List<string>> matrix, double fontSize = 21)
    {
        double textScaleFactor = GetGlobalTextScaleFactor();
        return await CreateMatrixImageAsync(matrix, fontSize, textScaleFactor);
    }

    /// <summary>
    /// Spacing constants read by CalculateMatrixLayout and DrawBrackets, in the same units as the
    /// Canvas coordinates.
    /// </summary>
    public static class Config
    {
        public const double DefaultFontSize = 21.0;
        public const double CellPadding = 10.0;
        public const double BracketWidth = 3.0;
        public const double BracketThickness = 2.0;
        public const double ElementSpacing = 15.0;
        public const double RowSpacing = 8.0;
        public const double DpiScale = 96.0;
    }
}
