// Stand-in for the video renderer control of com.daldator.eqall.video: a plain native child
// window whose handle is given to the SIP/media engine to draw the remote video or the camera
// preview into. Only the members eQall uses.
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace com.daldator.eqall.video
{
    public class VideoControl : WindowsFormsHost
    {
        private readonly Panel _surface = new Panel { BackColor = Color.Black, Dock = DockStyle.Fill };
        private bool _drawCameraImage = true;

        public VideoControl()
        {
            _surface.Paint += OnSurfacePaint;
            Child = _surface;
        }

        /// <summary>The native window the engine renders into.</summary>
        public IntPtr GetVideoControlPtr
        {
            get { return _surface.Handle; }
        }

        /// <summary>While no video runs, the surface shows that it waits for the camera.</summary>
        public bool DrawCameraImage
        {
            get { return _drawCameraImage; }
            set
            {
                _drawCameraImage = value;
                _surface.Invalidate();
            }
        }

        private void OnSurfacePaint(object sender, PaintEventArgs e)
        {
            if (_drawCameraImage)
                TextRenderer.DrawText(e.Graphics, "Camera", _surface.Font, _surface.ClientRectangle, Color.Gray);
        }
    }
}
