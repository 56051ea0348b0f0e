/*
 * Event payload pairing a detail row with its new text value.
 */
namespace Sydara.Components.HoaDonLe;

public readonly record struct HoaDonLeDetailTextChanged(HoaDonBanDetailRow Row, string? Value);
