/*
 * Internal contract for a model bound to a view that renders into a CMIRenderContext at a given
 * size, with overlays as a separate call.
 */
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using CymeTec;

namespace CMGraphView.Wpf {
    interface IGraphModel {
        void SetView(CMIGraphView view);
        void UpdateModel();
        void Render(CMIRenderContext rc, double width, double height);
        void RenderOverlays(CMIRenderContext rc);
    }
}
