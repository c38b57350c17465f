using System;
using System.Linq;
using DotLiquid;
using Veldabex.BizObjects.Model.PrintModels;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.Report
{
    /// <summary>
    /// Print templates: Liquid markup stored per mandator, rendered to HTML with a print model.
    /// </summary>
    public static class BOPrintTemplates
    {
        /// <summary>
        /// Renders the user's mandator's template of that code name; the template sees the model as
        /// "model" (its trainings as model.Trainings) and the user's name as "user".
        /// </summary>
        public static string RenderTemplate(AppUser user, string templateCodeName, GermanIddPrintModel model)
        {
            object text = Database.ExecuteScalar("SELECT template FROM print_templates WHERE mandator_id = @p0 AND code_name = @p1", user.MandantId, templateCodeName);
            if (text == null)
            {
                throw new ArgumentException("No print template " + templateCodeName);
            }
            Hash values = Hash.FromAnonymousObject(model);
            values["Trainings"] = model.Trainings.Select(t => Hash.FromAnonymousObject(t)).ToList();
            return Template.Parse((string)text).Render(Hash.FromAnonymousObject(new { model = values, user = user.Surname + " " + user.Lastname }));
        }
    }
}
