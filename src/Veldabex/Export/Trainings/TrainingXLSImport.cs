/*
 * Creates one training event from an uploaded Excel sheet; both export methods only write an error
 * and return false. ImportFromFile loads the stored bytes into a FlexCel XlsFile and passes it to
 * ImportFromXlsFile. That method reads fixed cells in column 2 of the sheet named Import into the
 * shared TrainingEventModel, logging each value and recording errors. Trainer names are looked up
 * among stored trainers, and learning type and content go through the mandator's mappings. The
 * event is saved and the uploaded file attached only when no check failed, and every outcome is
 * logged as an ImportTrainings action with its duration.
 */
using System;
using System.Data;
using System.IO;
using System.Net.Mime;
using FlexCel.XlsAdapter;
using log4net;
using Veldabex.BizObjects;
using static Veldabex.BizObjects.Mandator;
using Veldabex.DataAccess;
using Veldabex.Web.Model.AdminTool;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using WELRODOR.Utils;

namespace Veldabex.Export.Trainings
{
	public class TrainingXLSImport : ImportExportBase
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(TrainingXLSImport));
		/// <summary>
		///   TrainingTitle Id
		/// </summary>
		public Guid TrainingTitleId { get; set; }

		private TrainingEventModel _trainingEventModel = null;
		/// <summary>
		/// Created on first access and reused by every later call on this importer.
		/// InitializeCreation is called on it at the start of each import.
		/// </summary>
		protected TrainingEventModel TrainingEventModel
		{
			get
			{
				if (_trainingEventModel == null)
				{
					_trainingEventModel = new TrainingEventModel();
				}
				return _trainingEventModel;
			}
		}


		/// <summary>
		///   Initializes the TrainingXLSImport.
		/// </summary>
		public TrainingXLSImport(Guid mandatorId, AppUser user)
			: base(mandatorId, user)
		{
			// Files handled by this importer use the TrainingXls file class.
			_fileClass = BOFiles.FileClasses.TrainingXls;
		}

		/// <summary>
		///   The XLS sheet is an import only; there is nothing to export.
		/// </summary>
		public override bool ExportToFile(string[] itemsToExport, string filePath)
		{
			WriteError("Training events cannot be exported to an XLS import sheet");
			return false;
		}

		public override bool ExportToStream(string[] itemsToExport, StreamWriter stream)
		{
			WriteError("Training events cannot be exported to an XLS import sheet");
			return false;
		}

		/// <summary>
		/// Any exception, including one raised while reading cells, is caught, written with
		/// _logMsg, and turned into false. The finally block closes the stream and logs the action
		/// with its elapsed milliseconds, on success and failure alike.
		/// </summary>
		public override bool ImportFromFile(Guid fileId, bool updateExistingEntries = false)
		{
			DateTime startDbAction = DateTime.Now;
			EnumAction logAction = EnumAction.ImportTrainings;
			MemoryStream memstrmFile = null;

			try
			{
				DataRow fileRow = BOFiles.SelectFile(fileId);
				filename = fileRow["filename"].ToString();

				ContentType contentType = new ContentType(fileRow["mimeType"].ToString());

				memstrmFile = new MemoryStream((byte[])fileRow["filedata"]);
				var xls = new XlsFile();
				xls.Open(memstrmFile);

				return ImportFromXlsFile(xls, fileId);
			}
			catch (Exception ex)
			{
				WriteError("Import from file failed! fileId=" + fileId + ": " + ex.Message + " " + _logMsg);
				return false;
			}
			finally
			{
				if (memstrmFile != null)
				{
					memstrmFile.Close();
				}
				_user.LogAction(logAction, _logMsg, Convert.ToInt32(DateTime.Now.Subtract(startDbAction).TotalMilliseconds));
			}
		}

		/// <summary>
		///   Imports a training event from the sheet "Import" of the given XLS file.
		/// </summary>
		/// <param name="xlsFile">
		///   opened XLS file
		/// </param>
		/// <param name="fileId">
		///   id of the uploaded file, attached to the created training event
		/// </param>
		/// <returns>
		///   True if import was successful 
		/// </returns>
		private bool ImportFromXlsFile(XlsFile xlsFile, Guid fileId)
		{
			// Checks combine into error with |= or plain assignment, never an early return. Every
			// check runs and writes its message, and nothing is saved if any check failed.
			Boolean error = false;
			TrainingEventModel.InitializeCreation(TrainingTitleId, BOMandator.GetMandator(_mandatorId));

			// Cells are addressed as row, column. Every value read below sits in column 2, with
			// one field per row from 1 to 14.
			xlsFile.ActiveSheet = xlsFile.GetSheetIndex("Import");

			// Title
			if (!(xlsFile.GetCellValue(1, 2)).ToString().Equals("0"))
			{
				// A cell whose text is "0" leaves the model's value as it is. The trainer,
				// learning type and learning content cells below follow the same rule.
				TrainingEventModel.Title = (xlsFile.GetCellValue(1, 2)).ToString();
			}
			WriteLog(string.Format("{0}: {1}", _user.ResourceString("AdminTool.General.Caption.Title"), TrainingEventModel.Title));

			// Title for learners
			if (!(xlsFile.GetCellValue(2, 2)).ToString().Equals("0"))
			{
				TrainingEventModel.TitleForLearners = (xlsFile.GetCellValue(2, 2)).ToString();
			}
			WriteLog(string.Format("{0}: {1}", _user.ResourceString("AdminTool.General.Caption.TitleForLearners"), TrainingEventModel.TitleForLearners));

			// Trainers
			var trainer1 = (xlsFile.GetCellValue(3, 2)).ToString();
			// Each trainer cell is looked up separately. A failed lookup marks the import as
			// failed but does not stop the remaining checks.
			if (!trainer1.Equals("0"))
			{
				error |= !FindAndAddTrainer(trainer1);
			}
			var trainer2 = (xlsFile.GetCellValue(4, 2)).ToString();
			if (!trainer2.Equals("0"))
			{
				error |= !FindAndAddTrainer(trainer2);
			}

			// Location
			TrainingEventModel.Location = (xlsFile.GetCellValue(6, 2)).ToString();
			WriteLog($@"{_user.ResourceStringWithSeparator("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Label.Location")} {TrainingEventModel.Location}");

			// Start date and end date
			var startDateString = (xlsFile.GetCellValue(7, 2)).ToString();
			var endDateString = (xlsFile.GetCellValue(8, 2)).ToString();
			try
			{
				// These strict parses only validate the text and compare the order. The stored
				// dates come from CommonHelper.GetDate on the raw cell values. Text not in
				// dd.MM.yyyy HH:mm form throws, and the catch reports both raw strings.
				DateTime startDate = DateTime.ParseExact((xlsFile.GetCellValue(7, 2)).ToString(), "dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
				DateTime endDate = DateTime.ParseExact((xlsFile.GetCellValue(8, 2)).ToString(), "dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);

				TrainingEventModel.StartDate = CommonHelper.GetDate(xlsFile.GetCellValue(7, 2));
				TrainingEventModel.EndDate = CommonHelper.GetDate(xlsFile.GetCellValue(8, 2));

				WriteLog($@"{_user.ResourceStringWithSeparator("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Label.StartDate")} {TrainingEventModel.StartDate}");
				WriteLog($@"{_user.ResourceStringWithSeparator("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Label.EndDate")} {TrainingEventModel.EndDate}");

				// An end before the start is an error. Equal start and end values pass.
				if (startDate > endDate)
				{
					WriteError(_user.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Validation.CustomEndDate"));
					error = true;
				}
			}
			catch
			{
				WriteError(string.Format(_user.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Validation.Import.WrongDate"), startDateString, endDateString));
				error = true;
			}

			// Course units
			TrainingEventModel.CourseUnits = (xlsFile.GetCellValue(9, 2)).ToString();
			WriteLog($@"{_user.ResourceStringWithSeparator("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Label.CourseUnits")} {TrainingEventModel.CourseUnits}");

			// Educationtime
			TrainingEventModel.EducationTime = Convert.ToInt32(xlsFile.GetCellValue(10, 2)) * 45;
			// The cell counts units of 45 minutes, so a value of 2 gives 90. A result of 0 sets
			// InheritEducationTime, which the two checks below combine with
			// EducationTimeFromTitle.
			TrainingEventModel.InheritEducationTime = TrainingEventModel.EducationTime == 0;
			WriteLog($@"{_user.ResourceString("AdminTool.General.Caption.EducationTime")}: {TrainingEventModel.EducationTime}");

			// Learning type
			if (!xlsFile.GetCellValue(11, 2).ToString().Equals("0"))
			{
				// DetermineLearningTypeId returns null when no mapping matches, and the check
				// below then reports the missing type.
				TrainingEventModel.LearningTypeId = DetermineLearningTypeId(xlsFile.GetCellValue(11, 2).ToString());
				WriteLog($@"{_user.ResourceString("AdminTool.General.Caption.LearningType")}: {xlsFile.GetCellValue(11, 2).ToString()}");
			}
			// if there still is no setting for the learningtype set the error
			if (!TrainingEventModel.LearningTypeId.HasValue && (TrainingEventModel.EducationTime > 0 || (TrainingEventModel.InheritEducationTime && TrainingEventModel.EducationTimeFromTitle > 0)))
			{
				// A learning type is required only when education time applies: the event's own
				// time, or the title's time when the event inherits it.
				WriteError(_user.ResourceString("General.Messages.LearningType.InvalidSelection"));
				error = true;
			}

			// Learning content
			if (!(xlsFile.GetCellValue(12, 2)).ToString().Equals("0"))
			{
				TrainingEventModel.LearningContent = DetermineLearningContent(xlsFile.GetCellValue(12, 2).ToString());
				WriteLog($@"{_user.ResourceString("AdminTool.General.Caption.LearningContent")}: {xlsFile.GetCellValue(12, 2).ToString()} ({TrainingEventModel.LearningContent})");
			}
			// Learning content follows the same rule as the learning type above.
			if (TrainingEventModel.LearningContent == null && (TrainingEventModel.EducationTime > 0 || (TrainingEventModel.InheritEducationTime && TrainingEventModel.EducationTimeFromTitle > 0)))
			{
				WriteError(_user.ResourceString("AdminTool.General.LearningContent.Message.InvalidSelection"));
				error = true;
			}

			// Publish info
			TrainingEventModel.IsPublished = (xlsFile.GetCellValue(13, 2)).ToString().Equals("ja");
			// Only the exact, case-sensitive text "ja" gives true. Any other text, including an
			// empty cell, gives false.
			WriteLog($@"{_user.ResourceStringWithSeparator("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Label.IsPublished")} {TrainingEventModel.IsPublished}");

			// Show info in appointment calendar
			TrainingEventModel.ShowInAppointmentsCalendar = (xlsFile.GetCellValue(14, 2)).ToString().Equals("ja");
			WriteLog($@"{_user.ResourceStringWithSeparator("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Label.ShowInAppointments")} {TrainingEventModel.ShowInAppointmentsCalendar}");

			if (error)
			{
				return false;
			}
			// Save runs before the attachment because it supplies the Id passed to
			// ApplyAttachment.
			TrainingEventModel.Save(_user);

			// Session: Handle file
			BOFiles.ApplyAttachment(TrainingEventModel.Id.Value, fileId);

			// return success to the client
			return true;
		}

		/// <summary>
		/// Compares the cell text with each mapping's export key, ignoring case, and returns the
		/// first match's reference ID. Returns null when nothing matches.
		/// </summary>
		private int? DetermineLearningTypeId(string learningTypeName)
		{
			learningTypeName = learningTypeName.ToLower();
			foreach (var learningType in _user.Mandator.LearningTypeMapping)
			{
				if (learningType.Value.ExportKey.Equals(learningTypeName, StringComparison.InvariantCultureIgnoreCase))
				{
					return learningType.Value.ReferenceId;
				}
			}
			return null;
		}

		/// <summary>
		/// Uses the cell text, unchanged, as the key into the mandator's reverse learning content
		/// mapping.
		/// </summary>
		private string DetermineLearningContent(string learningContent)
		{
			return _user.Mandator.ReverseLearningContentMapping[learningContent];
		}

		/// <summary>
		/// Accepts "Last, First" or the literal "N.N.", which is searched with only a last name and
		/// a null first name. A name without a comma fails when the second part is read. That
		/// failure, and any exception from the lookup, is logged and returns false. When several
		/// trainers match, the count is logged and all of them are added. No match is an error.
		/// </summary>
		private bool FindAndAddTrainer(string trainer)
		{
			string lastName = null;
			string firstName = null;

			try
			{
				if (trainer.Equals("N.N."))
				{
					lastName = "N.N.";
				}
				else
				{
					var splitted = trainer.Split(',');
					lastName = splitted[0].Trim();
					firstName = splitted[1].Trim();
				}

				DataTable data = BOTrainers.GetTrainerByName(_user.MandantId, firstName, lastName);
				if (data.Rows.Count > 1)
				{
					WriteLog(_user.ResourceStringFormat("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Validation.Import.MultipleTrainers", firstName, lastName, data.Rows.Count));
				}

				if (data.Rows.Count == 0)
				{
					WriteError(_user.ResourceStringFormat("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Validation.Import.TrainerNotFound", firstName, lastName, data.Rows.Count));
					return false;
				}

				foreach (DataRow row in data.Rows)
				{
					TrainingEventModel.Trainers.Add((Guid)row["id"]);
					WriteLog($@"{_user.ResourceStringWithSeparator("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Label.Trainer")} {trainer}");
				}

				return true;
			}
			catch (Exception exception)
			{
				log.Warn("Caught exception when parsing trainers", exception);
				WriteError("Caught exception when parsing trainers: " + exception.Message);
				return false;
			}
		}
	}
}
