/*
 * Holds a list of Pyrus forms; unlike GetFormsResponse it carries no JSON names.
 */
using System.Collections.Generic;
using Resto.Front.Api.callaTix.Communication.Models.Pyrus;

namespace Resto.Front.Api.callaTix.Communication.Models.Forms
{
    public class FormsInfo
    {
        public List<Form> Forms { get; set; }
    }
}
