// Stand-in for the host application's analytics types: the chemical elements by symbol, each
// valued by its atomic number.
namespace Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.VisibleLayerData
{
    public enum Element
    {
        H = 1, He, Li, Be, B, C, N, O, F, Ne,
        Na = 11, Mg, Al, Si, P, S, Cl, Ar, K, Ca,
        Sc = 21, Ti, V, Cr, Mn, Fe, Co, Ni, Cu, Zn,
        Ga = 31, Ge, As, Se, Br, Kr, Rb, Sr, Y, Zr,
        Nb = 41, Mo, Tc, Ru, Rh, Pd, Ag, Cd, In, Sn,
        Sb = 51, Te, I, Xe, Cs, Ba, La, Ce, Pr, Nd,
        Pm = 61, Sm, Eu, Gd, Tb, Dy, Ho, Er, Tm, Yb,
        Lu = 71, Hf, Ta, W, Re, Os, Ir, Pt, Au, Hg,
        Tl = 81, Pb, Bi, Po, At, Rn, Fr, Ra, Ac, Th,
        Pa = 91, U, Np, Pu, Am, Cm, Bk, Cf, Es, Fm,
        Md = 101, No, Lr, Rf, Db, Sg, Bh, Hs, Mt, Ds,
        Rg = 111, Cn, Nh, Fl, Mc, Lv, Ts, Og
    }
}
