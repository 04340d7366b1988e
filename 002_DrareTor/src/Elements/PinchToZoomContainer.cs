using System;

using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace DrareTor.Elements;

internal struct LayoutData
{
    public int VisibleChildCount { get; private set; }
    public Size CellSize { get; private set; }
    public int Rows { get; private set; }
    public int Columns { get; private set; }

    public LayoutData(int visibleChildCount, Size cellSize, int rows, int columns) : this()
    {
        VisibleChildCount = visibleChildCount;
        CellSize = cellSize;
        Rows = rows;
        Columns = columns;
    }
}

/// <summary>
/// Wraps one Content element so a pinch can zoom and pan it. The zoom never drops below the
/// original size.
/// </summary>
public class PinchToZoomContainer : ContentView
{
    double currentScale = 1;
    double startScale = 1;
    double xOffset = 0;
    double yOffset = 0;

    public PinchToZoomContainer()
    {
        var pinchGesture = new PinchGestureRecognizer();
        pinchGesture.PinchUpdated += OnPinchUpdated;
        GestureRecognizers.Add(pinchGesture);
    }

    void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
    {
        if (e.Status == GestureStatus.Started)
        {
            // Store the current scale factor applied to the wrapped user interface element,
            // and zero the components for the center point of the translate transform.
            startScale = Content.Scale;
            // The anchor is put at the top-left so Scale grows right and down. The translation
            // alone then places the zoomed view, and the clamp below relies on this.
            Content.AnchorX = 0;
            Content.AnchorY = 0;
        }
        if (e.Status == GestureStatus.Running)
        {
            // Calculate the scale factor to be applied.
            currentScale += (e.Scale - 1) * startScale;
            // With the scale held at 1 or more, both clamp ranges stay non-empty. At exactly 1
            // they shrink to 0..0, which snaps the view back into place.
            currentScale = Math.Max(1, currentScale);

            // The ScaleOrigin is in relative coordinates to the wrapped user interface element,
            // so get the X pixel coordinate.
            double renderedX = Content.X + xOffset;
            double deltaX = renderedX / Width;
            // For example, a container 400 wide holding content 400 wide with startScale 2 gives
            // deltaWidth 0.5.
            double deltaWidth = Width / (Content.Width * startScale);
            double originX = (e.ScaleOrigin.X - deltaX) * deltaWidth;

            // The ScaleOrigin is in relative coordinates to the wrapped user interface element,
            // so get the Y pixel coordinate.
            double renderedY = Content.Y + yOffset;
            double deltaY = renderedY / Height;
            double deltaHeight = Height / (Content.Height * startScale);
            double originY = (e.ScaleOrigin.Y - deltaY) * deltaHeight;

            // Calculate the transformed element pixel coordinates.
            double targetX = xOffset - (originX * Content.Width) * (currentScale - startScale);
            double targetY = yOffset - (originY * Content.Height) * (currentScale - startScale);

            // Apply translation based on the change in origin.
            Content.TranslationX = targetX.Clamp(-Content.Width * (currentScale - 1), 0);
            Content.TranslationY = targetY.Clamp(-Content.Height * (currentScale - 1), 0);

            // Apply scale factor.
            Content.Scale = currentScale;
        }
        if (e.Status == GestureStatus.Completed)
        {
            // Store the translation delta's of the wrapped user interface element.
            xOffset = Content.TranslationX;
            yOffset = Content.TranslationY;
        }
    }
}
