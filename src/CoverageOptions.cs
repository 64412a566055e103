/*
 * Immutable snapshot of the snow coverage settings, filled positionally by
 * WinterSettings.GetCoverageOptions from the current preference values.
 */
namespace BoneWinter
{
    /// <summary>
    /// FrameBudget carries the build budget in milliseconds. Clearance and Feather are in metres,
    /// and Resolution is a sampling spacing in metres.
    /// </summary>
    internal readonly record struct CoverageOptions(float Thickness,
                                                    float Angle,
                                                    bool PreventShelteredSnow,
                                                    bool UseColliders,
                                                    float RoofRange,
                                                    float Clearance,
                                                    float Feather,
                                                    float Resolution,
                                                    float Roughness,
                                                    bool EdgeSkirts,
                                                    float FrameBudget);
}
