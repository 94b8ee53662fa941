/*
 * gathers the model's sheets and printable views, lets the user tick and order them in a dialogue,
 * then either renders each chosen one to a png and plays them in a full-screen slide window or
 * writes the ticked sheets into a single pdf. Run builds the order list and wires both buttons,
 * which share one busy flag so a second click during work does nothing. ExportSlides is where
 * images get made, and it consults a cache keyed by view id and pixel size that lives as long as
 * the dialogue, so a repeated show reuses files instead of exporting again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.Presentation.PodUi;
using PelvaLix.Tools;
using PelvaLix.UI;

namespace PelvaLix.Presentation
{
	// sheets and the building views get gathered from the model, the order is set
	// by hand in the dialogue, and then the show runs on the workstation itself —
	// the drawings go out as transient pngs and are shown in one full-screen window
	// (PodUi.PodSlideWindow). nothing is placed into the project and the image lands
	// in a temp folder that is wiped right after.
	internal static class SlideshowFeature
	{
		/// <summary>
		/// this order is also the sort order in Views, so plans come first and legends last; a view
		/// type not listed here is left out altogether.
		/// </summary>
		private static readonly ViewType[] Kinds = new[]
		{
			ViewType.FloorPlan, ViewType.CeilingPlan, ViewType.AreaPlan,
			ViewType.EngineeringPlan, ViewType.Elevation, ViewType.Section,
			ViewType.Detail, ViewType.ThreeD, ViewType.Rendering,
			ViewType.DraftingView, ViewType.Legend
		};

		/// <summary>
		/// maps a view type to the label used in the list and in slide titles; any type not named
		/// falls to the generic label.
		/// </summary>
		private static string KindName(View v)
		{
			switch (v.ViewType)
			{
				case ViewType.FloorPlan: return "План";
				case ViewType.CeilingPlan: return "План потолка";
				case ViewType.AreaPlan: return "План площадей";
				case ViewType.EngineeringPlan: return "План конструкций";
				case ViewType.Elevation: return "Фасад";
				case ViewType.Section: return "Разрез";
				case ViewType.Detail: return "Узел";
				case ViewType.ThreeD: return "3D";
				case ViewType.Rendering: return "Визуализация";
				case ViewType.DraftingView: return "Чертёжный вид";
				case ViewType.Legend: return "Легенда";
				case ViewType.DrawingSheet: return "Лист";
				default: return "Вид";
			}
		}

		private static string Title(View v)
		{
			var s = v as ViewSheet;
			// sheets lead with their number, other views with their kind label, so a section named
			// A reads "Разрез · A".
			return s == null ? KindName(v) + " · " + v.Name : s.SheetNumber + " · " + s.Name;
		}

		// every printable view that is not a sheet and not a template
		public static List<View> Views(Document doc)
		{
			// views are grouped by their index in Kinds, then ordered by name with NaturalComparer
			// inside each group.
			return new FilteredElementCollector(doc).OfClass(typeof(View))
				.Cast<View>()
				.Where(v => !v.IsTemplate && !(v is ViewSheet)
					&& Kinds.Contains(v.ViewType) && v.CanBePrinted)
				.OrderBy(v => Array.IndexOf(Kinds, v.ViewType))
				.ThenBy(v => v.Name, new NaturalComparer())
				.ToList();
		}

		public static void Run(UIApplication app)
		{
			UIDocument ui = app.ActiveUIDocument;
			Document doc = ui.Document;

			List<ViewSheet> sheets = PodRevit.Sheets(doc);
			List<View> views = Views(doc);
			if (sheets.Count + views.Count == 0)
			{
				RevitHelpers.Report("В проекте нет листов и видов, которые можно показать.");
				return;
			}

			var selected = new HashSet<long>(ui.Selection.GetElementIds()
				.Select(RevitHelpers.IdValue));
			// the selection only counts if it hits a listed sheet or view; selecting, say, walls
			// leaves this false and the defaults apply.
			bool haveSelection = sheets.Cast<View>().Concat(views)
				.Any(v => selected.Contains(RevitHelpers.IdValue(v.Id)));

			var items = new List<PodOrderItem>();
			// with no usable selection every sheet starts ticked, with one only the selected
			// sheets do.
			foreach (ViewSheet v in sheets)
				items.Add(new PodOrderItem
				{
					Text = v.SheetNumber + " — " + v.Name,
					Kind = "Лист",
					Checked = haveSelection ? selected.Contains(RevitHelpers.IdValue(v.Id)) : true,
					Tag = v
				});
			// plain views start unticked unless they are part of a usable selection.
			foreach (View v in views)
				items.Add(new PodOrderItem
				{
					Text = v.Name,
					Kind = KindName(v),
					Checked = haveSelection && selected.Contains(RevitHelpers.IdValue(v.Id)),
					Tag = v
				});

			var form = new PrivavexForm("Подача · защита", "Режим презентации.",
				"Листов: " + sheets.Count + ", видов: " + views.Count
					+ ". Отметьте слайды и расставьте по порядку стрелками справа — "
					+ "показ идёт сверху вниз.", 700);
			PodRevit.Own(form, app);

			var order = new PodOrderList(items, 260);
			form.AddCustom("Слайды", order);

			System.Windows.Controls.ComboBox quality = form.AddCombo("Качество картинок",
				new[] { "2400 пикс. — проектор и Full HD", "3200 пикс. — большой экран и 4K" }, 0);
			CheckBox laser = form.AddCheck("Указка: зажмите левую кнопку мыши — на слайде появится красная точка", true);
			form.AddNote("Во время показа: → / Пробел / PageDown — дальше, ← / PageUp — назад, "
				+ "Home / End — к первому и последнему, колёсико мыши, F — окно или весь экран, "
				+ "B — тёмный экран, Esc — выход. Картинки слайдов временные — после показа стираются, "
				+ "в проекте и на диске ничего не остаётся.");

			// reused across shows of the same view and size (see ExportSlides)
			var imageCache = new Dictionary<string, string>();
			string work = Kit.WorkFolder("Презентация");
			// guards both buttons and is reset in finally, so an export that throws does not lock
			// them.
			bool busy = false;

			form.AddPrimary("Начать показ", () =>
			{
				if (busy) return;
				// ViewSheet derives from View, so this keeps ticked sheets as well and a show can
				// mix both, in list order.
				List<View> chosen = order.CheckedInOrder().OfType<View>().ToList();
				if (chosen.Count == 0) { form.SetStatus("Отметьте хотя бы один лист или вид."); return; }
				busy = true;
				try
				{
					// only the second combo entry gives 3200; any other index, including -1 for no
					// selection, gives 2400.
					int px = quality.SelectedIndex == 1 ? 3200 : 2400;
					var fails = new List<string>();
					List<PodSlide> slides = ExportSlides(doc, chosen, work, px,
						(i, t) =>
						{
							form.SetStatus("Готовлю слайд " + (i + 1) + " из " + chosen.Count + ": " + t + "…");
							Ui.Pump();
						}, fails, imageCache);
					// every chosen slide failed; only the first two reasons are shown.
					if (slides.Count == 0)
					{
						form.SetStatus("Не получилось выгрузить ни одного слайда. "
							+ string.Join("; ", fails.Take(2)));
						return;
					}
					form.SetStatus(fails.Count > 0
						? "Показ идёт. Пропущено слайдов: " + fails.Count
							+ " (" + string.Join("; ", fails.Take(2)) + ")."
						: "Показ идёт. Esc — выход.");
					Ui.Pump();
					// ShowDialog blocks until the slide window closes, so the final status is
					// written after the show; a null IsChecked counts as laser off.
					new PodSlideWindow(slides, laser.IsChecked == true) { Owner = form }.ShowDialog();
					form.SetStatus("Показ завершён. Слайдов: " + slides.Count
						+ (fails.Count > 0 ? ", пропущено: " + fails.Count : "") + ".");
				}
				finally { busy = false; }
			});

			form.AddSecondary("Сохранить PDF-презентацией", () =>
			{
				if (busy) return;
				List<ViewSheet> pdfSheets = order.CheckedInOrder().OfType<ViewSheet>().ToList();
				if (pdfSheets.Count == 0)
				{
					form.SetStatus("В PDF входят листы — отметьте хотя бы один лист.");
					return;
				}
				busy = true;
				try
				{
					// plain views cannot go into the pdf, so they are counted here only to tell
					// the user they were dropped.
					int viewsLeft = order.CheckedInOrder().OfType<View>()
						.Count(v => !(v is ViewSheet));
					form.SetStatus("Сохраняю PDF: листов " + pdfSheets.Count + "…");
					Ui.Pump();
					string dir = Kit.OutFolder(doc, "Презентация");
					List<string> pdf = ExportTools.ExportPdf(doc, pdfSheets, dir, false, true,
						ColorDepthType.Color, "Презентация — " + Kit.Safe(PodRevit.Project(doc)));
					// pdf[0] is read below, so an empty result has to stop here.
					if (pdf.Count == 0)
					{
						form.SetStatus("Revit не создал PDF. Проверьте, что папка доступна для записи.");
						return;
					}
					form.SetStatus("PDF-презентация готова: " + Path.GetFileName(pdf[0])
						+ ", листов " + pdfSheets.Count + "."
						+ (viewsLeft > 0 ? " Виды без листа (" + viewsLeft + ") в PDF не входят." : "")
						+ " Файл: " + pdf[0]);
				}
				finally { busy = false; }
			});

			form.AddSecondary("Закрыть", form.Close);

			try { form.ShowDialog(); }
			finally { Kit.CleanWork(work); }   // the slide pngs live only while the dialogue is open
		}

		// one png per view, in the given order
		public static List<PodSlide> ExportSlides(Document doc, IList<View> views, string folder,
			int px, Action<int, string> progress, List<string> fails, Dictionary<string, string> cache)
		{
			var slides = new List<PodSlide>();
			for (int i = 0; i < views.Count; i++)
			{
				View v = views[i];
				string title = Title(v);
				if (progress != null) progress(i, title);
				// the file name comes from the position, so the third slide is "03 — " plus the
				// safe title; positions from 100 on get three digits.
				string path = Path.Combine(folder,
					(i + 1).ToString("00") + " — " + Kit.Safe(title) + ".png");
				// the image depends on the view and the size only
				string key = RevitHelpers.IdValue(v.Id).ToString() + "|" + px;
				// the key for view id 12345 at 2400 px is "12345|2400"; a failure on one view is
				// added to fails and the loop moves on.
				try
				{
					string made;
					// a cached png is reused only while it still exists on disk, otherwise the
					// view is exported again.
					if (cache != null && cache.TryGetValue(key, out string reused) && File.Exists(reused))
					{
						// same position and title as last time, so the file already has the right
						// name.
						if (string.Equals(reused, path, StringComparison.OrdinalIgnoreCase)) made = reused;
						else
						{
							try
							{
								// the target name may belong to another cached png from an earlier
								// show; once deleted, that entry fails its File.Exists check and
								// is exported anew.
								if (File.Exists(path)) File.Delete(path);
								File.Move(reused, path);   // keep the 01 — name order in the next show
								made = path;
							}
							catch { made = reused; }   // the file is still good, the name is not the point
						}
					}
					else made = Kit.ExportImage(doc, v, path, px);
					if (made == null || !File.Exists(made))
					{
						fails.Add(title + ": Revit не выгрузил картинку");
						continue;
					}
					// after a move the entry points to the new name, so the next lookup still
					// finds the file.
					if (cache != null) cache[key] = made;
					slides.Add(new PodSlide { Path = made, Title = title,
						Kind = v is ViewSheet ? "Лист" : KindName(v) });
				}
				catch (Exception ex) { fails.Add(title + ": " + ex.Message); }
			}
			// slides follow the order of views, minus the ones that failed, whose reasons are in
			// fails.
			return slides;
		}
	}
}
