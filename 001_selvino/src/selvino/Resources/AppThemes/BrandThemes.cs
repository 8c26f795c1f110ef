/*
 * Each brand is a BaseTheme subclass whose parameterless constructor passes only its accent
 * colour. Every brand therefore gets the same keys, fonts and styles and differs only in the
 * accent.
 */
namespace selvino.Resources.AppThemes
{
    // The brand themes App.ConfigureBrand assigns; MiritecTheme serves brakarfleks and miritec.
    public class Taxi1Theme : BaseTheme
    {
        /// <summary>
        /// To add a brand, subclass BaseTheme the same way; every key comes from the base, so
        /// nothing else is repeated.
        /// </summary>
        public Taxi1Theme() : base("#E30613") { }
    }

    public class TaxiGarnevanTheme : BaseTheme
    {
        public TaxiGarnevanTheme() : base("#0066B3") { }
    }

    public class TaxiMelrobexTheme : BaseTheme
    {
        public TaxiMelrobexTheme() : base("#F7A800") { }
    }

    public class DallelinTaxiTheme : BaseTheme
    {
        public DallelinTaxiTheme() : base("#00843D") { }
    }

    /// <summary>
    /// Named without the Theme suffix, unlike the others; code that picks a theme must use this
    /// exact name.
    /// </summary>
    public class PrireDex : BaseTheme
    {
        public PrireDex() : base("#7B2D8E") { }
    }

    public class WelvizaTheme : BaseTheme
    {
        public WelvizaTheme() : base("#00A3E0") { }
    }

    public class BriroLiaTheme : BaseTheme
    {
        public BriroLiaTheme() : base("#C8102E") { }
    }

    public class SelvinoTheme : BaseTheme
    {
        public SelvinoTheme() : base("#FF5A00") { }
    }

    public class NorviriaDriverTheme : BaseTheme
    {
        public NorviriaDriverTheme() : base("#005EB8") { }
    }

    public class BranetoTaxiTheme : BaseTheme
    {
        public BranetoTaxiTheme() : base("#FFC20E") { }
    }

    public class BrisavioTheme : BaseTheme
    {
        public BrisavioTheme() : base("#009CA6") { }
    }

    public class TorvanixTheme : BaseTheme
    {
        public TorvanixTheme() : base("#D50032") { }
    }

    public class ZenvitraTheme : BaseTheme
    {
        public ZenvitraTheme() : base("#6CB33F") { }
    }

    public class PelvenixPlassTheme : BaseTheme
    {
        public PelvenixPlassTheme() : base("#003DA5") { }
    }

    /// <summary>
    /// Two brands share this class, so changing this colour changes both.
    /// </summary>
    public class MiritecTheme : BaseTheme
    {
        public MiritecTheme() : base("#E35205") { }
    }

    public class QuavotraTheme : BaseTheme
    {
        public QuavotraTheme() : base("#8A1538") { }
    }

    public class SelberaTheme : BaseTheme
    {
        public SelberaTheme() : base("#00B2A9") { }
    }
}
