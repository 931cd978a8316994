/*
 * Builds report layouts and app seed data for the IxriVan app from its reserved forms and traits.
 * GetIxriVanReportPaths picks one of three layout builders according to the selected form, then
 * may add a filter column to the result; forms it does not recognise get the default report. Each
 * builder returns a new ReportGenerationPath, so callers can change it without affecting other
 * reports. InitCylefenObjects packages the reserved definitions, the excluded report forms and the
 * start screen order into AppDataObjects.
 */
using Secretariat.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Secretariat.Core.ViewModel
{
    /// <summary>
    /// Builds the fixed report layouts and seed data for the IxriVan app from reserved forms
    /// and traits, so every layout depends on those reserved definitions existing.
    /// </summary>
    [Obsolete("Refactor this to be more generic instead of relying on reserved data objects. " +
        "i.e load this from an app config file so it can be done at run-time")]
    public static class IxriVanHelpers
	{
		/// <summary>
		/// Lists event records newest first by creation time, with the event date and three columns
		/// reached through the event's animal: its location, its primary contact, and that
		/// contact's phone, which is a three-step trait path.
		/// </summary>
		public static ReportGenerationPath CreateEventReportPath()
		{
			var eventReportPath = new ReportGenerationPath(new QuickFilter
			{
				Query = new FormDataQuery
				{
					FormFilters = new[] { ReservedForms.IxriVan.Event },
					Descending = true,
					SortOption = SortOption.Created
				},
				VisibleColumns = new[]
				{
					(FormDataColumnHeaderType.Date, ReservedTraits.IxriVan.EventDate.Id),
					(FormDataColumnHeaderType.RelatedTrait,
						FormDataColumnPath.ToTraitPathString(ReservedTraits.IxriVan.EventAnimal,
							ReservedTraits.IxriVan.AnimalLocation)),
					(FormDataColumnHeaderType.RelatedTrait,
						FormDataColumnPath.ToTraitPathString(ReservedTraits.IxriVan.EventAnimal,
							ReservedTraits.IxriVan.PrimaryContact)),
					(FormDataColumnHeaderType.RelatedTrait,
						FormDataColumnPath.ToTraitPathString(ReservedTraits.IxriVan.EventAnimal,
							ReservedTraits.IxriVan.PrimaryContact, ReservedTraits.IxriVan.Phone)),
				},
			})
			{
				IncludeUserColumn = true,
				AllRootFormTraits = true
			};

			return eventReportPath;
		}

		/// <summary>
		/// Lists exam records oldest first, with the exam date and the same location, contact and
		/// phone columns, reached through the examined animal instead of the event animal.
		/// </summary>
		public static ReportGenerationPath CreateExamReportPath()
		{
			var examReportPath = new ReportGenerationPath(new QuickFilter
			{
				Query = new FormDataQuery
				{
					FormFilters = new[] { ReservedForms.IxriVan.Exam },
					Descending = false,
					SortOption = SortOption.Created
				},
				VisibleColumns = new[]
				{
					(FormDataColumnHeaderType.Date, ReservedTraits.IxriVan.ExamDate.Id),
					(FormDataColumnHeaderType.RelatedTrait,
						FormDataColumnPath.ToTraitPathString(ReservedTraits.IxriVan.AnimalExamined,
							ReservedTraits.IxriVan.AnimalLocation)),
					(FormDataColumnHeaderType.RelatedTrait,
						FormDataColumnPath.ToTraitPathString(ReservedTraits.IxriVan.AnimalExamined,
							ReservedTraits.IxriVan.PrimaryContact)),
					(FormDataColumnHeaderType.RelatedTrait,
						FormDataColumnPath.ToTraitPathString(ReservedTraits.IxriVan.AnimalExamined,
							ReservedTraits.IxriVan.PrimaryContact, ReservedTraits.IxriVan.Phone)),
				}
			})
			{
				// The exam layout is reused by several branches in GetIxriVanReportPaths,
				// which then add their own filter column or user column on top of it.
				AllRootFormTraits = true
			};

			return examReportPath;
		}

		/// <summary>
		/// Queries the Mare form sorted by name, not the Stallion form; the stallion only enters as
		/// a filter column through the mare's BreedStallion trait.
		/// </summary>
		public static ReportGenerationPath CreateStallionReportPath()
		{
			var stallionReportPath = new ReportGenerationPath(new QuickFilter
			{
				Query = new FormDataQuery
				{
					FormFilters = new[] { ReservedForms.IxriVan.Mare },
					Descending = false,
					SortOption = SortOption.Name
				},
				VisibleColumns = new[]
				{
					(FormDataColumnHeaderType.Trait, ReservedTraits.IxriVan.AnimalName.Id),
					(FormDataColumnHeaderType.Trait, ReservedTraits.IxriVan.PrimaryContact.Id),
					(FormDataColumnHeaderType.RelatedTrait,
						FormDataColumnPath.ToTraitPathString(ReservedTraits.IxriVan.PrimaryContact,
							ReservedTraits.IxriVan.Phone)),
				}
			})
			{
				AllRootFormTraits = true
			};


			stallionReportPath.SetFilterColumn(ReservedForms.IxriVan.Stallion,
				FormDataColumnHeader.ToColumnPath(ReservedTraits.IxriVan.BreedStallion));

			return stallionReportPath;
		}

		/// <summary>
		/// The checks run in order and the first match wins, so a form matching Contact takes the
		/// first branch before the broader catch-all branch is tested.
		/// </summary>
		public static ReportGenerationPath GetIxriVanReportPaths(Form selectedReportType)
		{
			ReportGenerationPath getReportPath;

			if (selectedReportType.MatchesReserved(ReservedForms.IxriVan.Contact))
			{
				getReportPath = CreateExamReportPath();
				getReportPath.SetFilterColumn(ReservedForms.IxriVan.Contact,
					FormDataColumnHeader.ToColumnPath(ReservedTraits.IxriVan.AnimalExamined,
						ReservedTraits.IxriVan.PrimaryContact));
			}
			else if (selectedReportType.MatchesReserved(ReservedForms.IxriVan.Stallion))
			{
				getReportPath = CreateStallionReportPath();
			}
			else if (selectedReportType.ReservedName == "Vet")
			{
				getReportPath = CreateExamReportPath();
				// Default will show all columns, this allows all rows for
				// all users to be shown
				getReportPath.IncludeUserColumn = true;
			}
			else if (selectedReportType.MatchesReserved(ReservedForms.IxriVan.Event))
			{
				getReportPath = CreateEventReportPath();
			}
			else if (ReservedForms.IxriVan.Any(ixriVanForm => selectedReportType == ixriVanForm) ||
			         selectedReportType.ReservedName?.Contains("sys__") == true)
			{
				getReportPath = CreateExamReportPath();
				// Forms in this branch that are not an animal form, Location or Contact keep the
				// plain exam layout with no filter column.
				if (ReservedForms.IxriVan.AnimalForms.Contains(selectedReportType))
				{
					getReportPath.SetFilterColumn(ReservedForms.IxriVan.Animal,
						FormDataColumnHeader.ToColumnPath(ReservedTraits.IxriVan.AnimalExamined));
				}
				else if (ReservedForms.IxriVan.Location == selectedReportType)
				{
					getReportPath.SetFilterColumn(ReservedForms.IxriVan.Location,
						FormDataColumnHeader.ToColumnPath(ReservedTraits.IxriVan.AnimalExamined,
							ReservedTraits.IxriVan.AnimalLocation));
				}
				else if (ReservedForms.IxriVan.Contact == selectedReportType)
				{
					getReportPath.SetFilterColumn(ReservedForms.IxriVan.Contact,
						FormDataColumnHeader.ToColumnPath(ReservedTraits.IxriVan.AnimalExamined,
							ReservedTraits.IxriVan.PrimaryContact));
				}
			}
			else
			{
				// Any form outside the app's reserved set gets the default report built from that
				// form itself.
				getReportPath = ReportGenerationPath.CreateDefaultReport(selectedReportType);
			}

			return getReportPath;
		}

		/// <summary>
		/// Forms are taken from the same new trait set, so the seeded forms, traits and form traits
		/// all come from one consistent group; OfType keeps only the members of each type. The Exam
		/// form is excluded from the report forms by its reserved name.
		/// </summary>
		internal static AppDataObjects InitCylefenObjects()
		{
			var traits = new ReservedTraits.IxriVanTraits();
			ReservedForms.IxriVanForms forms = traits.Forms;
			return new AppDataObjects()
			{
				Version = 0,
				AppName = AppName,
				SeedForms = forms.OfType<Form>().ToList(),
				SeedTraits = traits.OfType<Trait>().ToList(),
				SeedFormTraits = traits.OfType<FormTrait>().ToList(),

				ExcludedReportForms = new List<string>()
				{ forms.Exam.ReservedName },

				StartScreenWorkflow  = StartScreenWorkflow
			};
		}

		public static string AppName => "IxriVan";

		/// <summary>
		/// Returns a new array on each access, giving the start screens in the order Location,
		/// Animal, Exam.
		/// </summary>
		public static IList<string> StartScreenWorkflow =>
			new[]
			{
				ReservedForms.IxriVan.Location.Id,
				ReservedForms.IxriVan.Animal.Id,
				ReservedForms.IxriVan.Exam.Id,
			};
	}
}
