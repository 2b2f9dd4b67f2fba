/*
 * Shows one read-only row: name, unit, a numbered id label and the live reading for the channel
 * index given at construction.
 */
using System;
using System.Windows.Controls;
using dmslib;

namespace CYRARIX
{
    /// <summary>
    /// Interaction logic for ucInternalDataField.xaml
    /// </summary>
    public partial class ucInternalDataField : UserControl
    {
        int channelIndex = 0;

        public ucInternalDataField(int channelIndex)
        {
            this.channelIndex = channelIndex;
            InitializeComponent();
        }

        public string ChannelName
        {
            set
            {
                tbChannelName.Text = value;
            }
        }

        public string ChannelUnit
        {
            set
            {
                lblUnit.Content = value;
            }
        }
        
        /// <summary>
        /// Id exists only as label text. For example, 3 is shown as "3." and reads back as 3 after
        /// the trailing dot is removed.
        /// </summary>
        public int Id
        {
            set
            {
                lblId.Content = value.ToString() + ".";
            }
            get
            {
                var txt = lblId.Content as string;
                if (txt.EndsWith("."))
                    txt = txt.Remove(txt.Length - 1);
                return Convert.ToInt32(txt);
            }
        }

        public float[] ActualData
        {
            set
            {
                float[] activeData = value;
                // Indexes without a length check, so the array must have an element at
                // channelIndex.
                lblValue.Content = ConvertDouble.ToString(activeData[channelIndex], 3);
            }
        }

    }
}
