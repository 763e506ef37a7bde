using System.Windows.Input;
using DordaLio.Model;

namespace DordaLio.ViewModel
{
    public partial class VMMainWindow
    {
        // The backing fields that the properties of VMMainWindow.2.cs and VMMainWindow.3.2.cs read and write.
        private ICommand un, uo, up, uq, ur, us, ut, uu, uv, uw, ux, uy, uz, va, vb, vc, vd, ve, vf, vh, vi, vj, vk, vl, vm, vn, vo, vp, vq, vr, vs, vt, vu, vv, vw, vx, vy, vz,
            wa, wb, wc, wd, we, wf, wg, wh, wi, wj, wk, wl, wm, wn, wo, wp, wq, wr, ws, wt, wu, wv, ww, wy, xa, xb, xc, xd, xe, xf, xg, xh, xi, xj, xk, xl, xm, xn, xo, xq;
        private string vg, wz;
        private bool wx;
        private ICommand gs, gt, gv, he, hf, hg, hh, hj, hk, hl, hm;
        private CDReflexion hi;
    }
}
