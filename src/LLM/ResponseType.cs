/*
 * Defines three response categories: irrelevant, code, or a data request.
 */
using System.Resources;

namespace ExcelFlow.LLM
{
    public enum ResponseType
    {
        Irrelevant,
        Code,
        DataRequest,
    }
}
