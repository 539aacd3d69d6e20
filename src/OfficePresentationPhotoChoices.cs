/*
 * Wraps the shared photo store so that each item is looked up, listed, imported and chosen under
 * its own key plus an optional catalog key. Material stores pass both ids through MaterialKey.
 * Plant items take their catalog id when it is set and otherwise fall back to a match on botanical
 * name.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Valbeno.OfficeTools;
/// <summary>
/// Finds, lists, imports and stores the photo used for each item on a
/// presentation sheet.
/// </summary>
internal sealed class OfficePresentationPhotoChoices
{
    private readonly OfficePlantPhotos photos;
    private readonly bool material;
    private readonly Dictionary<string, string> botanicals;
    internal OfficePresentationPhotoChoices( bool planting, bool material )
    {
        this.material = material;
        photos = new OfficePlantPhotos( material );
        // Maps each trimmed botanical name to its catalog id, ignoring case, and only for the
        // planting store. ToDictionary throws if two catalog entries share a name once trimmed.
        botanicals = planting
            ? OfficePlantCatalog.Load().ToDictionary(
                entry => entry.Botanical.Trim(), entry => entry.Id,
                StringComparer.OrdinalIgnoreCase )
            : null;
    }
    private string ItemKey( OfficeItem item )
            => material ? OfficePlantPhotos.MaterialKey( item.Id ) : item.Id;
    /// <summary>
    /// Materials use the site catalog id. Plants use PlantCatalogId when it is not blank, otherwise
    /// the botanical match, or null when nothing matches. Every other item has no catalog key.
    /// </summary>
    private string CatalogKey( OfficeItem item ) => material
        ? OfficePlantPhotos.MaterialKey( item.SiteCatalogId )
        : item.IsPlant
            ? string.IsNullOrWhiteSpace( item.PlantCatalogId )
                ? botanicals.TryGetValue( item.Botanical.Trim(), out string id ) ? id : null
                : item.PlantCatalogId
            : null;
    internal OfficePlantPhoto Find( OfficeItem item )
        => photos.Find( ItemKey( item ), CatalogKey( item ) );
    internal List<OfficePlantPhoto> Choices( OfficeItem item )
        => photos.Choices( ItemKey( item ), CatalogKey( item ) );
    internal OfficePlantPhoto Import( OfficeItem item, Window owner )
        => OfficePlantPhotos.Import( ItemKey( item ), owner );
    internal void Choose( OfficeItem item, OfficePlantPhoto photo )
        => photos.Choose( ItemKey( item ), photo, CatalogKey( item ) );
}
