using System;
using Veldabex.BizObjects.Model.PrintModels;

namespace Veldabex.BizObjects.Report
{
    public static class BOPrintTemplates
    {
        public static string RenderTemplate(AppUser user, string templateCodeName, GermanIddPrintModel model) { throw new NotImplementedException(); }
    }
}
