/*
 * Ways a variant type property can be displayed. The Display names give spaced labels such as
 * 'Swatch Grid', and the members take values 0 to 4 in declaration order.
 */
using System.ComponentModel.DataAnnotations;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Enums;

public enum VariantTypePropertyDisplayStyle
{
    [Display(Name = "Dropdown")]
    Dropdown,
    [Display(Name = "Button")]
    Button,
    [Display(Name = "Swatch Grid")]
    SwatchGrid,
    [Display(Name = "Swatch Dropdown")]
    SwatchDropdown,
    [Display(Name = "Swatch List")]
    SwatchList
}
