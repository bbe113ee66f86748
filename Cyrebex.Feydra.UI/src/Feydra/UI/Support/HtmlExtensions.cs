/*
 * Builds dropdown items from an enum's member names, using each name as both text and value and
 * selecting the one that equals defaultValue exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace Cyrebex.Feydra.UI.Support
{
    public static class HtmlExtensions
    {
        public static IEnumerable<SelectListItem> SelectListFromEnum<TModel>(this HtmlHelper<TModel> helper, Type enumType, string defaultValue)
        {
            return Enum.GetNames(enumType).Select(n => new SelectListItem() { Text = n, Value = n, Selected = n == defaultValue });
        }
    }
}
