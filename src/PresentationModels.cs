/*
 * Sheet kinds and plant-labelling modes for presentation drawings.
 */
namespace Valbeno.OfficeTools;

internal enum OfficeSheetKind{Scheduling,Master,Dimension,Softscape,Hardscape,Furniture,Lighting,SettingOut,Details,Working,PlantPresentation,HardscapePresentation,FurniturePresentation,LightingPresentation}
internal enum PlantPresentationMode{Automatic,DirectLeaders,Numbered,BottomCards}
