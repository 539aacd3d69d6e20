/*
 * Builds a modal WPF dialog with one row per presentation item, each row holding the chosen photo,
 * the photo it started with, and a QR link. Open loads the items and sends each to one of three
 * photo stores. Local functions share selectedRow and the refreshing flag to keep the list, photo
 * combo, previews and link box in step. Finish normalizes every link before the dialog closes. On
 * acceptance the links and photo choices go into the sheet options. Save later persists the links
 * and only the photos that changed.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;

namespace Valbeno.OfficeTools;
/// <summary>
/// A compact manager: the left column lists selected panel items, while the right
/// side shows the selected image and accepts a QR link for that item.
/// </summary>
internal sealed class OfficePresentationReview
{
    /// <summary>
    /// InitialPhoto is kept apart from Photo so that Save can write only rows whose choice changed.
    /// </summary>
    private sealed class Row
    {
        internal OfficeItem Item;
        internal OfficePresentationPhotoChoices Store;
        internal OfficePlantPhoto Photo;
        internal OfficePlantPhoto InitialPhoto;
        internal string Url;
        internal Image Thumbnail;
        /// <summary>
        /// Plants prefer the botanical name over the common one, and other items prefer the sheet
        /// name over the description, each falling back when blank.
        /// </summary>
        internal string Name => Item.IsPlant
            ? !string.IsNullOrWhiteSpace( Item.Botanical ) ? Item.Botanical : Item.Common
            : !string.IsNullOrWhiteSpace( Item.SheetName ) ? Item.SheetName : Item.Description;
    }
    private readonly List<Row> rows;
    private readonly Dictionary<string, string> links;
    /// <summary>
    /// True when the user closed the dialog with the save-only button.
    /// </summary>
    internal readonly bool SaveOnly;
    private OfficePresentationReview( List<Row> rows,
        Dictionary<string, string> links, bool saveOnly )
    {
        this.rows = rows;
        this.links = links;
        SaveOnly = saveOnly;
    }
    internal static OfficePresentationReview Open( Database db,
        IEnumerable<OfficeSheetKind> kinds, OfficeSheetOptions opt,
        bool settingsOnly = false )
    {
        // In settings mode every saved item that matches any requested kind is shown, sorted by
        // category then code. Otherwise the items come from the presentation sheets.
        var items = settingsOnly
            ? OfficeCad.Load( db, false ).Where( item => kinds.Any( kind
                => OfficeSheetCad.MatchesPresentation( kind, item ) ) )
                .OrderBy( item => item.Category ).ThenBy( item => item.Code ).ToList()
            : OfficeSheetCad.PresentationItems( db, kinds, opt );
        // This guarantees at least one row, so selecting index 0 below always hits a real row.
        if (items.Count == 0)
            throw new ArgumentException( "لا توجد بنود محفوظة للتخصصات المحددة." );
        var links = OfficePresentationLinks.Read( db );
        // Only the plant store loads the botanical map. Items in the "Hardscape" category use the
        // material store and all other non-plants use the equipment store.
        var plants = new OfficePresentationPhotoChoices( true, false );
        var materials = new OfficePresentationPhotoChoices( false, true );
        var equipment = new OfficePresentationPhotoChoices( false, false );
        var rows = items.Select( item =>
        {
            var store = item.IsPlant ? plants
                : item.Category == "Hardscape" ? materials : equipment;
            var photo = store.Find( item );
            string savedUrl;
            // Url is empty rather than null when the item has no saved link.
            return new Row { Item = item, Store = store, Photo = photo,
                InitialPhoto = photo,
                Url = links.TryGetValue( item.Id, out savedUrl ) ? savedUrl : "" };
        }).ToList();
        var window = new Window { Title = "مراجعة صور وروابط لوحات الإظهار", Width = 930,
            Height = 650, MinWidth = 710, MinHeight = 490,
            FlowDirection = FlowDirection.RightToLeft,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var content = new DockPanel { Margin = new Thickness( 18 ) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left };
        DockPanel.SetDock( buttons, Dock.Bottom );
        content.Children.Add( buttons );
        var list = new ListBox { Width = 315, Margin = new Thickness( 10, 1, 0, 8 ) };
        DockPanel.SetDock( list, Dock.Right );
        content.Children.Add( list );
        var detail = new StackPanel { Margin = new Thickness( 10, 0, 10, 5 ) };
        var heading = new TextBlock { FontSize = 19, FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness( 0, 0, 0, 8 ) };
        detail.Children.Add( heading );
        var alternatives = new ComboBox();
        ToolControls.Field( detail, "الصورة المستخدمة في اللوحة", alternatives );
        var preview = new Image { Height = 210, Margin = new Thickness( 0, 8, 0, 6 ) };
        var credit = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11 };
        detail.Children.Add( preview ); detail.Children.Add( credit );
        var input = ToolControls.Input( "" );
        Row selectedRow = null;
        // Set while the combo is being rebuilt so that OnChoiceChanged ignores the selection
        // changes this causes.
        bool refreshing = false;
        ToolControls.Button( detail, "إضافة صورة من الجهاز", AddImage );
        ToolControls.Field( detail, "رابط QR لهذا البند — اختياري", input );
        detail.Children.Add( new TextBlock { Text = "الرابط يظهر مع صورة البند، ويمكن استخدامه في الليجند الفني أيضًا.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness( 0, 0, 0, 6 ) } );
        foreach (Row row in rows)
        {
            var thumbnail = new Image { Width = 52, Height = 49,
                Margin = new Thickness( 8, 0, 0, 0 ) };
            row.Thumbnail = thumbnail;
            /* Settings only needs names; avoid decoding plant images there. */
            if (!settingsOnly)
                ShowImage( row, thumbnail, null );
            var body = new DockPanel { Margin = new Thickness( 3, 4, 3, 4 ) };
            DockPanel.SetDock( thumbnail, Dock.Right );
            body.Children.Add( thumbnail );
            body.Children.Add( new TextBlock { Text = row.Name + "\n" + row.Item.Code,
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center } );
            list.Items.Add( new ListBoxItem { Content = body, Tag = row,
                HorizontalContentAlignment = HorizontalAlignment.Stretch } );
        }
        // Handlers are attached only after the list is filled, so adding items fires nothing.
        list.SelectionChanged += OnSelectionChanged;
        alternatives.SelectionChanged += OnChoiceChanged;
        input.TextChanged += OnUrlChanged;
        // Captured by Finish, which sets it to the button's flag before closing.
        bool saveOnly = false;
        if (!settingsOnly)
            ToolControls.Button( buttons, "إنشاء أو تحديث لوحات الإظهار",
                () => Finish( false ) );
        ToolControls.Button( buttons, "حفظ الصور والروابط فقط", () => Finish( true ) );
        window.Content = content;
        content.Children.Add( new ScrollViewer { Content = detail,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto } );
        // This raises OnSelectionChanged, which fills the detail pane for the first row before the
        // window is shown.
        list.SelectedIndex = 0;
        // A dialog closed any way other than through Finish returns null and leaves opt unchanged.
        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow( window ) != true) return null;
        opt.PresentationLinks = links;
        // Rows without a photo are included with a null value.
        opt.PhotoOverrides = rows.ToDictionary( row => row.Item.Id, row => row.Photo );
        return new OfficePresentationReview( rows, links, saveOnly );

        // With a caption (the detail pane), ShowPreview always runs first. Without one (a
        // thumbnail), a photo is loaded at 104 pixels and an IO or format error leaves it blank. A
        // row with no photo is cleared and then tries the drawing block's symbol preview; in the
        // detail pane a successful preview replaces the caption text.
        void ShowImage( Row row, Image target, TextBlock caption )
        {
            if (caption != null)
                OfficeMaterialPhotos.ShowPreview( target, caption, row.Photo );
            if (row.Photo != null)
            {
                if (caption == null)
                {
                    try
                    {
                        target.Source = OfficePlantPhotos.Preview( row.Photo.Path, 104 );
                    }
                    catch (IOException)
                    {
                        target.Source = null;
                    }
                    catch (NotSupportedException)
                    {
                        target.Source = null;
                    }
                }
                return;
            }
            target.Source = null;
            if (string.IsNullOrEmpty( row.Item.BlockName ))
                return;
            try
            {
                target.Source = OfficeSymbolPreview.Create( db, row.Item.BlockName );
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                /* The block has no usable preview; the image stays empty. */
            }
            if (caption != null && target.Source != null)
                caption.Text = "معاينة رمز الرسم. تقدر تضيف صورة من جهازك.";
        }

        // An imported photo becomes the row's choice at once, and the combo is rebuilt so it can
        // appear there.
        void AddImage()
        {
            if (selectedRow == null)
                return;
            var imported = selectedRow.Store.Import( selectedRow.Item, window );
            if (imported != null)
            {
                selectedRow.Photo = imported;
                RefreshChoices();
            }
        }

        // Library and personal photos are numbered separately in store order, so two library
        // photos and one personal photo read library 1, library 2 and mine 1. An entry is selected
        // only when its Key equals the row's photo key. The combo is disabled with one choice or
        // none, and refreshing is cleared before the previews are redrawn.
        void RefreshChoices()
        {
            refreshing = true;
            alternatives.Items.Clear();
            int library = 0;
            int personal = 0;
            foreach (var choice in selectedRow.Store.Choices( selectedRow.Item ))
            {
                var option = new ComboBoxItem { Content = choice.IsPersonal
                    ? "صورتي " + (++personal).ToString()
                    : "صورة من المكتبة " + (++library).ToString(), Tag = choice };
                alternatives.Items.Add( option );
                if (choice.Key == selectedRow.Photo?.Key)
                    alternatives.SelectedItem = option;
            }
            alternatives.IsEnabled = alternatives.Items.Count > 1;
            refreshing = false;
            ShowImage( selectedRow, preview, credit );
            ShowImage( selectedRow, selectedRow.Thumbnail, null );
        }

        void OnSelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            // selectedRow is set before input.Text changes, so the TextChanged that follows writes
            // into the new row and not the previous one.
            selectedRow = (list.SelectedItem as ListBoxItem)?.Tag as Row;
            if (selectedRow == null)
                return;
            heading.Text = selectedRow.Name;
            input.Text = selectedRow.Url;
            RefreshChoices();
        }

        void OnChoiceChanged( object sender, SelectionChangedEventArgs e )
        {
            if (refreshing || selectedRow == null)
                return;
            // Becomes null when the combo has no selection.
            selectedRow.Photo = (alternatives.SelectedItem as ComboBoxItem)?.Tag as OfficePlantPhoto;
            ShowImage( selectedRow, preview, credit );
            ShowImage( selectedRow, selectedRow.Thumbnail, null );
        }

        void OnUrlChanged( object sender, TextChangedEventArgs e )
        {
            if (selectedRow != null)
                selectedRow.Url = input.Text;
        }

        // Every row's link is normalized, not only the rows the user opened. On failure the item
        // code is prefixed to the message and DialogResult is not set. An empty result removes the
        // item's link, and any other result stores it under the item Id.
        void Finish( bool save )
        {
            foreach (Row row in rows)
            {
                try
                {
                    row.Url = OfficeQr.Normalize( row.Url );
                }
                catch (ArgumentException ex)
                {
                    throw new ArgumentException( row.Item.Code + " — " + ex.Message );
                }
                if (row.Url.Length == 0)
                    links.Remove( row.Item.Id );
                else
                    links[row.Item.Id] = row.Url;
            }
            saveOnly = save;
            window.DialogResult = true;
        }
    }
    /// <summary>
    /// Writes the whole link map, then stores a photo only if it is non-null and its key differs
    /// from the starting one. A row that started with no photo and now has one is stored, and a
    /// photo that was cleared is not.
    /// </summary>
    internal void Save( Database db )
    {
        OfficePresentationLinks.Save( db, links );
        foreach (var row in rows.Where( row => row.Photo != null
            && row.Photo.Key != row.InitialPhoto?.Key ))
            row.Store.Choose( row.Item, row.Photo );
    }
}
