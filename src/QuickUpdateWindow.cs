/*
 * Drives a small window that updates one package to a chosen version and shows progress and
 * outcome. CreateWindow must be called first: it builds the layout, caches the gadgets and hooks
 * the button and the package manager's update events. Status moves from Idle to Updating when an
 * install starts, then to UpdateSuccess or UpdateFailed when a matching completion arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Windows;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.User.Notifications;

namespace SolbeTec.Plugins.PackageManager
{
    class QuickUpdateWindow
    {
        private Window mWindow;
        private PackageInfo mUpdatePackage;
        private Version mTargetVersion;
        
        private GUIBase mAvailablePanel;
        private Label mLabelVersion;

        private GUIBase mUpdatingPanel;
        private Label mUpdatingLabel;
        private GUIBase mCompletePanel;
        private Label mResultLabel;
        private Image mResultIcon;
        private Button mUpdateButton;

        private enum eStatus
        {
            Idle,
            UpdateQueued,
            Updating,
            UpdateSuccess,
            UpdateFailed,
        }

        private eStatus mStatus = eStatus.Idle;

        public Window CreateWindow(PackageInfo _package, Version _updateVersion)
        {
            // Returns null, leaving the object unset, when the layout's first element is missing
            // or is not a Window.
            if (!(LayoutManager.CreateLayout("PackageMan_QuickUpdateWin").FirstOrDefault() is Window window)) return null;
            mUpdatePackage = _package;
            mTargetVersion = _updateVersion;
            mWindow = window;
            mWindow.Tag = this;


            mAvailablePanel = window.FindGadget("panel_available");
            mLabelVersion = window.FindGadget<Label>("label_version");

            mUpdatingPanel = window.FindGadget("panel_updating");
            mUpdatingLabel = window.FindGadget<Label>("label_updating");
            mCompletePanel = window.FindGadget("panel_done");
            mResultIcon = window.FindGadget<Image>("result_icon");
            mResultLabel = window.FindGadget<Label>("label_result");

            mUpdateButton = window.FindGadget<Button>("btn_update");

            mUpdatingPanel.RequestDisabled = true;
            mCompletePanel.RequestDisabled = true;

            mLabelVersion.Caption = _updateVersion.ToString();

            mWindow.LocaliseArgs = new [] { _package.UnscopedName };
            
            // A click starts a new install from Idle or UpdateFailed, and closes the window in any
            // other state, such as after a successful update.
            mUpdateButton.OnButtonClick.DoEveryTime(() =>
            {

                if (mStatus == eStatus.Idle || mStatus == eStatus.UpdateFailed)
                {
                    InstallUpdate();
                }
                else
                {
                    mWindow.Close(eWindowCloseReason.Cancelled);
                }
            });

            // These handlers sit on PackageMan's events, so they are removed when the window is
            // destroyed; otherwise completions would keep reaching this object after its window is
            // gone.
            PackageMan.OnUpdatePackagesCompleted.DoEveryTime(OnPackageUpdateCompleted);
            PackageMan.OnUpdatePackagesBegin.DoEveryTime(OnPackageUpdateBegin);

            window.OnDestroyed.DoEveryTime(_g =>
            {
                PackageMan.OnUpdatePackagesCompleted.Remove(OnPackageUpdateCompleted);
                PackageMan.OnUpdatePackagesBegin.Remove(OnPackageUpdateBegin);
            });

            return mWindow;
        }

        private void OnPackageUpdateBegin(Dictionary<string, string> _versionMap)
        {
        }

        /// <summary>
        /// Ignores completions while no update from this window is running, and those whose version
        /// map lacks this package's scoped name. Otherwise it swaps the updating panel for the done
        /// panel and reactivates the button.
        /// </summary>
        private void OnPackageUpdateCompleted(GMPMResult result, Dictionary<string, string> _versionMap)
        {
            // We're only interested in package updates
            if (mStatus != eStatus.Updating) return;
            // BUT!  we must also check the dictionary to see if our dependencies requested an update too;
            if (!_versionMap.TryGetValue(mUpdatePackage.ScopedName, out var _)) return;

            mUpdatingPanel.RequestDisabled = true;
            mCompletePanel.RequestDisabled = false;
            mUpdateButton.Deactivated = false;

            // Success leaves the status at UpdateSuccess, so the next click closes the window.
            if (result.success)
            {
                mStatus = eStatus.UpdateSuccess;
                mUpdateButton.LocalisedLabel = "Window_Close";
                mResultLabel.LocalisationCaption = "PackageMan_UpdateSuccessful";
                mResultIcon.StyleName = "pman_icon_tick";
                return;
            }

            // Failure sets UpdateFailed, which lets the button start the install again.
            mStatus = eStatus.UpdateFailed;
            mUpdateButton.LocalisedLabel = "PackageMan_TryAgain";
            mResultLabel.LocalisationCaption = "PackageMan_UpdateFailed";
            mResultIcon.StyleName = "pman_icon_cross";
        }

        /// <summary>
        /// Switches to the updating panel and deactivates the button so it cannot be pressed during
        /// the update.
        /// </summary>
        private void InstallUpdate()
        {
            mAvailablePanel.RequestDisabled = true;
            mCompletePanel.RequestDisabled = true;
            mUpdatingPanel.RequestDisabled = false;
            mUpdateButton.Deactivated = true;
            mUpdatingLabel.LocalisationCaption = "PackageMan_Updating";
            // Set before the install call so that a completion raised during that call passes the
            // status check.
            mStatus = eStatus.Updating;

            var result = PackageMan.InstallPackageVersion(mUpdatePackage.PackageSource, mUpdatePackage, mTargetVersion);
            // An immediate failure reason means no completion event will come, so a failed result
            // with a map holding only this package goes through the same handler and shows the
            // failure panel.
            if (result != GMPMFailReason.None)
            {
                var versionMap = new Dictionary<string, string>();
                versionMap[mUpdatePackage.ScopedName] = mTargetVersion.ToString();

                OnPackageUpdateCompleted(new GMPMResult(false, "", result), versionMap);
            }
        }
    }
}
