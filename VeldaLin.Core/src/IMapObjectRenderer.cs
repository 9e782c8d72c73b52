/*
 * Draws the map's parts for the map control without naming a UI toolkit: the Create methods build
 * markers, rectangles, lines, text and tile images from sizes and color strings and hand them out
 * as plain objects; the Set methods change such an object; the Add and Remove methods put it on or
 * take it off the map or its ruler. WpfMapRenderer is the WPF program's implementation.
 */
using System;

namespace VeldaLin
{
    public interface IMapObjectRenderer
    {
        object CreateUserMarker(double width, double height, string strokeColor);
        object CreateRectangle(double width, double height, string fillColor, string strokeColor, double strokeThickness);
        object CreateLine(double x1, double y1, double x2, double y2, string strokeColor, double thickness);
        object CreateTextBlock(string text, string color, int fontSize, double width, double height);
        object CreateTileImage();
        void SetZIndex(object element, int z);
        void SetPosition(object element, double left, double top);
        void SetStroke(object element, string color);
        void SetVisibility(object element, bool visible);
        void SetTextContent(object textBlock, string text);
        void SetImageSource(object image, object source);
        void SetImageSize(object image, double size);
        void AddToCanvas(object element);
        void AddToRuler(object element);
        void RemoveFromCanvas(object element);
        bool ContainsOnCanvas(object element);
        void AttachMouseDown(object element, Action<object, object> handler);
    }
}
