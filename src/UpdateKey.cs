/// <summary>
/// Supplies two fixed string constants, named as the modulus and exponent of one key, for other
/// code in the assembly.
/// </summary>
internal static class UpdateKey
{
    /// <summary>
    /// Being const, this value is compiled into every use site, so changing it needs those callers
    /// rebuilt.
    /// </summary>
    internal const string Modulus =
        "yqPwMmbOAm6SM8CnKbxDOyF2z5UDqWGBqevlTI/duML5GPzzvNpQwykgSzTltJlauyF7MMhW4H/hz/sHZpeZkd2259ifElA+DzoFtEBsTD3cGkLhxuIif1x19ogAqx1UxYBhjaVzEJiSToMEqa/2JdlhWVzkjRZBsVOf/wtX+EPzMYbpnn/w6TBYKCqUsmma771aoNCTgIHLC7/1s7rtADFeRonFPxw6Qr+QtuVBW3gEEC6nXcW1OFHlu+k3/i/53kdB592YRidPDuy0RGKrsdzzIAncA2Z/0aonKibN/MdIqh6ucd1DlUspQiMTlwkFJWOuRCZoav7m1mfA1/UuyQti3iLAlgrSgTycSYIRZeag0Cqxx2jPNlw/zkYXnhiSZDnWUi1+zOKje2BCPO/Uzt05lhz5EExLFYQnavK7hgS7+J6U6fUSXaeNmGydUF9uVxFk16KxJQP0tPfxuM/nviBDqNWDg2XkZnlawW/83pwSZAoKpFaAgRTvgWh/ELoZ";
    internal const string Exponent = "AQAB";
}
