/*
 * Draws a Frame normally, then traces a rounded outline over the whole canvas. The stroke is 2
 * pixels wide in the element's OutlineColor, and the corner radius is 4 units converted to device
 * pixels.
 */
using Android.Content;
using Android.Graphics;
using Xamarin.Forms.Platform.Android;

namespace One.Droid
{
    public class OneFrameRenderer : FrameRenderer
    {

        public OneFrameRenderer(Context context) : base(context)
        {
            
        }

        public override void Draw(Canvas canvas)
        {
            float cornerradius = 4f;
            // The outline is drawn after base content so it stays on top.
            base.Draw(canvas);

            DrawOutline(canvas, canvas.Width, canvas.Height, cornerradius);
        }

        private void DrawOutline(Canvas canvas, int width, int height, float cornerRadius)
        {
            using (var paint = new Paint
            {
                AntiAlias = true
            })
            using (var path = new Android.Graphics.Path())
            using (var direction = Android.Graphics.Path.Direction.Cw)
            using (var style = Paint.Style.Stroke)
            using (var area = new RectF(0, 0, width, height))
            {
                // ToPixels scales by screen density, so on a density-3 screen the 4-unit radius
                // becomes 12 pixels.
                var xRadius = Context.ToPixels(cornerRadius);
                var yRadius = Context.ToPixels(cornerRadius);

                path.AddRoundRect(area, xRadius, yRadius, direction);

                paint.StrokeWidth = 2;
                paint.SetStyle(style);
                paint.Color = Element.OutlineColor.ToAndroid();

                canvas.DrawPath(path, paint);
            }
        }

    }
}
