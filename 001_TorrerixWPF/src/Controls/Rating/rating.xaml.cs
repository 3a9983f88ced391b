/*
 * Shows five child controls, uc1 to uc5, and marks the selected value by making that control 40
 * wide while all the others stay 20 wide.
 */
using Torrerix.WPF.Controls.Rating;
using System.Collections.Generic;
using System.Windows.Controls;

namespace Torrerix.WPF.Controls.Rating
{
    /// <summary>
    /// Lógica interna para Rating.xaml
    /// </summary>
    public partial class Rating : UserControl
    {
        private List<UserControl> mUserControls = new List<UserControl>();

        private int? mValue;
        public int? Value
        {
            get { return mValue; }
            set
            {
                // Value 3 widens uc3; null or 0 leaves all five at 20, and values above 5 throw
                // because the list index goes out of range.
                mValue = value;
                foreach (var s in mUserControls)
                    s.Width = 20;

                if (mValue != null && mValue > 0)
                {
                    mUserControls[(int)mValue - 1].Width = 40;
                }
            }
        }

        public Rating()
        {
            InitializeComponent();

            // The order in which they are added maps Value 1 to uc1 through Value 5 to uc5.
            mUserControls.Add(uc1);
            mUserControls.Add(uc2);
            mUserControls.Add(uc3);
            mUserControls.Add(uc4);
            mUserControls.Add(uc5);
        }
    }
}
