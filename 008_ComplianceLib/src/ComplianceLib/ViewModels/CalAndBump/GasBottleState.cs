/*
 * Holds one gas bottle for the screen and works out the text and colours shown for it. `Open`
 * stores the bottle, clears the status and asks for every binding to refresh. `BottleName` and
 * `BottleMixLabel` are computed from `Bottle` on each read, so they only refresh through that
 * all-properties notification. Setting `BottleStatus` sets the status badge colours by comparing
 * the text with localized resource strings.
 */
using System;
using Compliance.Data;
using Compliance.ViewModels;
using Xamarin.Forms;
using ResX = Language.ResX.AppResources;
namespace ComplianceLib.ViewModels.CalAndBump
{
public class GasBottleState : BaseModel
    {
        public GasBottleState()
        {
        }

        /// <summary>
        /// `Bottle` is set before the status is cleared so that the refresh at the end reads the
        /// new bottle. An empty property name tells bindings that every property changed, which
        /// also covers the computed name and mix label. If the status was already empty,
        /// `SetProperty` reports no change, so the badge colours keep their earlier values.
        /// </summary>
        public void Open(GasBottle b)
        {
            Bottle = b;
            BottleStatus = "";
            OnPropertyChanged("");
        }

        public GasBottle Bottle { get; set; }

        /// <summary>
        /// A null bottle means no bottle is chosen, and the localized fresh air text is shown
        /// instead.
        /// </summary>
        public string BottleName
        {
            get
            {
                if (Bottle == null)
                {
                    return ResX.FreshAir;
                }
                else
                {
                    return Bottle.Name;
                }
            }
        }

        /// <summary>
        /// Unlike the name, there is no fallback label, so a null bottle shows an empty mix label.
        /// </summary>
        public string BottleMixLabel
        {
            get
            {
                if (Bottle == null)
                {
                    return "";
                }
                else
                {
                    return Bottle.MixLabel;
                }
            }
        }


        private bool _BottleVisible;
        public bool BottleVisible
        {
            get
            {
                return _BottleVisible;
            }
            set
            {
                SetProperty(ref _BottleVisible, value, "BottleVisible");
            }
        }

        private string _BottleStatus;
        public string BottleStatus
        {
            get
            {
                return _BottleStatus;
            }
            set
            {
                // Colours are recomputed only when `SetProperty` reports that the text actually
                // changed.
                if (SetProperty(ref _BottleStatus, value, "BottleStatus"))
                {
                    // Statuses are matched as exact localized strings, so the text must come from
                    // the same resources to get a colour other than black.
                    if (ResX.OK == _BottleStatus)
                    {
                        BottleStatusBackground = Color.Green;
                        BottleStatusForeground = Color.White;
                    }
                    else if (ResX.Low == _BottleStatus)
                    {
                        BottleStatusBackground = Color.Orange;
                        BottleStatusForeground = Color.White;
                    }
                    else if (ResX.Fault == _BottleStatus)
                    {
                        BottleStatusBackground = Color.Red;
                        BottleStatusForeground = Color.White;
                    }
                    else if (ResX.Empty == _BottleStatus)
                    {
                        BottleStatusBackground = Color.Red;
                        BottleStatusForeground = Color.White;
                    }
                    else if (ResX.Expired == _BottleStatus)
                    {
                        BottleStatusBackground = Color.Red;
                        BottleStatusForeground = Color.White;
                    }
                    else if (_BottleStatus.StartsWith(ResX.ExpiresSoon.Substring(0, 5)))
                    {
                        BottleStatusBackground = Color.Orange;
                        BottleStatusForeground = Color.White;
                    }
                    else
                    {
                        BottleStatusBackground = Color.Black;
                        BottleStatusForeground = Color.White;
                    }
                }
            }
        }

        private Color _BottleStatusBackground;
        public Color BottleStatusBackground
        {
            get
            {
                return _BottleStatusBackground;
            }
            set
            {
                SetProperty(ref _BottleStatusBackground, value, "BottleStatusBackground");
            }
        }

        private Color _BottleStatusForeground;
        public Color BottleStatusForeground
        {
            get
            {
                return _BottleStatusForeground;
            }
            set
            {
                SetProperty(ref _BottleStatusForeground, value, "BottleStatusForeground");
            }
        }
    }
}
