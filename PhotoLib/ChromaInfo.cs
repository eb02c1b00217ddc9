/*
 * Holds chroma-key settings as bindable properties: a key color, a position pair, and integer
 * levels, ranges and limits. Each setter stores its value and then calls Notify with the
 * property's own name, so data-bound views refresh.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace PhotoLib
{
    
    public class ChromaInfo : INotifyPropertyChanged
    {
        public ChromaInfo()
        {
        }

        /// <summary>
        /// Starts as black until a color is assigned.
        /// </summary>
        private Color chromaColor = Colors.Black;
        public Color ChromaColor
        {
            get { return chromaColor; }
            // The name passed to Notify must match the property name exactly, or bound views will
            // not see the change.
            set { chromaColor = value; Notify("ChromaColor"); }
        }

        /// <summary>
        /// Both coordinates start at -1 until a position is set.
        /// </summary>
        private double chromaPosX = -1;
        public double ChromaPosX
        {
            get { return chromaPosX; }
            set { chromaPosX = value; Notify("ChromaPosX"); }
        }

        private double chromaPosY = -1;
        public double ChromaPosY
        {
            get { return chromaPosY; }
            set { chromaPosY = value; Notify("ChromaPosY"); }
        }

        private int transLevel = 60;
        public int TransLevel
        {
            get { return transLevel; }
            set { transLevel = value; Notify("TransLevel"); }
        }

        private int hueDesat = 15;
        public int HueDesat
        {
            get { return hueDesat; }
            set { hueDesat = value; Notify("HueDesat"); }
        }

        private int hueRange = 15;
        public int HueRange
        {
            get { return hueRange; }
            set { hueRange = value; Notify("HueRange"); }
        }

        private int satRange = 50;
        public int SatRange
        {
            get { return satRange; }
            set { satRange = value; Notify("SatRange"); }
        }

        private int lumRange = 30;
        public int LumRange
        {
            get { return lumRange; }
            set { lumRange = value; Notify("LumRange"); }
        }

        /// <summary>
        /// The high ranges start at the same defaults as HueRange, SatRange and LumRange: 15, 50
        /// and 30.
        /// </summary>
        private int hueHighRange = 15;
        public int HueHighRange
        {
            get { return hueHighRange; }
            set { hueHighRange = value; Notify("HueHighRange"); }
        }

        private int satHighRange = 50;
        public int SatHighRange
        {
            get { return satHighRange; }
            set { satHighRange = value; Notify("SatHighRange"); }
        }

        private int lumHighRange = 30;
        public int LumHighRange
        {
            get { return lumHighRange; }
            set { lumHighRange = value; Notify("LumHighRange"); }
        }

        /// <summary>
        /// TransLimit and DesatLimit have no initializer, so they start at 0.
        /// </summary>
        private int transLimit;
        public int TransLimit
        {
            get { return transLimit; }
            set { transLimit = value; Notify("TransLimit"); }
        }

        private int desatLimit;
        public int DesatLimit
        {
            get { return desatLimit; }
            set { desatLimit = value; Notify("DesatLimit"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does nothing when no handler is attached. Setters call it even when the value is
        /// unchanged, so every assignment raises an event.
        /// </summary>
        public void Notify(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
