/*
 * Shows PackageInfo items as rows of a data list box, filtered by a free-text search and built one
 * row gadget per item. Changing SearchText asks for a refresh, which runs SortFilterItems; each
 * shown item then gets a PackageItemGadget filled through Init.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Plugins.PackageManager
{
    class PackagesListbox : DataListBox<PackageInfo>
    {
		private string mSearchText;
		public string SearchText
		{
			get => mSearchText;
			set
			{
				// Equal text is ignored, so setting the same search again does not trigger a
				// refresh.
				if (value != mSearchText)
				{
					mSearchText = value;
					RequestRefresh();
				}
			}
		}

        /// <summary>
        /// A base height of 64 scaled by the DPI factor; at a factor of 1.5, rows are 96 pixels,
        /// and the cast drops any fraction.
        /// </summary>
        protected override int RowHeight()
        {
            return (int)(64f * GUILayout.DPIPixelToScreenConversion);
        }

        /// <summary>
        /// Builds a deferred LINQ query in which each term adds another Where, so terms combine as
        /// AND. With null or empty search text, only the sort by scoped name is applied.
        /// </summary>
        protected override IEnumerable<PackageInfo> SortFilterItems(IEnumerable<PackageInfo> _in)
        {
			var query = _in;

            if (!string.IsNullOrEmpty(SearchText))
            {
                // Split() with no arguments splits on whitespace; runs of spaces give empty
                // strings, which are dropped here.
                foreach (string term in SearchText.Split().ToList().Where(s => !string.IsNullOrEmpty(s)))
                {
                    //Check if the input is a filter tag
                    var splitTerm = term.Split(':', StringSplitOptions.RemoveEmptyEntries);
                    // Only is:installed, compared case-insensitively, counts as a filter tag; any
                    // other colon term, such as scope:gmrt, falls through to a plain name search
                    // on the whole term. Example: is:installed gmrt keeps installed packages whose
                    // scoped name contains gmrt.
                    bool isFilter = false;
                    // RemoveEmptyEntries lets is::installed match too, and parts after the second,
                    // as in is:installed:x, are ignored.
                    if (splitTerm.Length > 1)
                    {
                        //Filter splitTerm parts
                        string firstTermPart = splitTerm[0].ToLower();
                        string secondTermPart = splitTerm[1].ToLower();

                        if (firstTermPart == "is" && secondTermPart == "installed")
                        {
                            isFilter = true;
                            query = query.Where(_item => _item.IsInstalled);
                        }
                    }

                    if (!isFilter && !string.IsNullOrEmpty(term))
                    {
                        query = query.Where(_item => _item.ScopedName.Contains(term, StringComparison.OrdinalIgnoreCase));
                    }
                }
            }

            //Default sorting here - always consistent
			query = query
                .OrderBy(_item => _item.ScopedName);
            return query;
        }

        protected override GUIBase CreateItemGadget(PackageInfo _item)
        {
            return new PackageItemGadget();
        }

        protected override void InitItemGadget(GUIBase _gadget, PackageInfo _item)
        {
            if (_gadget is PackageItemGadget gadget && _item != null)
            {
                gadget.Init(_item);
            }
        }

        /// <summary>
        /// One row; its labels and icon come from a named layout and are looked up by id once, in
        /// the constructor.
        /// </summary>
        private class PackageItemGadget : Grid
        {
            private Image mIcon;
            private Label mNameLabel;
            private Label mDescLabel;

            private Label mLatestVersion;
            private Label mInstalledVersion;

            public PackageItemGadget()
            {
                StyleName = "pman_pkgitem_grid";
                LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("PkgMan_PackageListItem_Content"));

                mIcon = FindGadget<Image>("icon");
                mNameLabel = FindGadget<Label>("name");
                mDescLabel = FindGadget<Label>("description");
                mLatestVersion = FindGadget<Label>("version_latest");
                mInstalledVersion = FindGadget<Label>("version_installed");
            }

            /// <summary>
            /// The installed-version label gets a caption and tooltip and is enabled only when a
            /// version is installed; otherwise it is disabled.
            /// </summary>
            public void Init(PackageInfo _item)
            {

                mNameLabel.Caption = _item.UnscopedName;
                mDescLabel.Caption = _item.Description;
                mLatestVersion.Caption = _item.LatestVersion.ToString();
                mLatestVersion.ToolTipLocalisationCaption = "PackageMan_LatestVersionArg";
                mLatestVersion.ToolTipLocalisationArguments = new[] { _item.LatestVersion.ToString() };

                if (_item.InstalledVersion != null)
                {
                    mInstalledVersion.RequestDisabled = false;
                    mInstalledVersion.Caption = _item.InstalledVersion.ToString();
                    mInstalledVersion.ToolTipLocalisationCaption = "PackageMan_InstalledVersionArg";
                    mInstalledVersion.ToolTipLocalisationArguments = new[] { _item.InstalledVersion.ToString() };
                }
                else
                {
                    mInstalledVersion.RequestDisabled = true;
                }

                // With an icon image, the empty-icon style holds the frame; without one, the
                // default icon style is shown instead.
                var image = PackageMan.GetPackageIcon(_item);

                if (image != null)
                {
                    mIcon.StyleName = "pman_pkg_empty_icon";
                    mIcon.SetFrame(image);

                }
                else
                {
                    mIcon.StyleName = "pman_pkg_default_icon";
                }
            }

        }
    }
}
