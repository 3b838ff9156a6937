/*
 * Drives the Warehouse search page. The page has a search field with a keyboard box that shows
 * suggestions, and a results list that is fetched page by page from WarehouseData. Typing queries
 * suggestions, and a reply is applied only if the field still holds the text it was asked for.
 * Choosing a suggestion, pressing enter or clicking the results area switches to results.
 * ShowResultPage rebuilds the list on each call: it carries over thumbnails already decoded,
 * destroys unused ones, and loads missing ones no more than one per frame. When the page is
 * inactive, showing results is deferred through a flag that PreparePanel consumes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using SimpleJSON;
using BaroqueUI;



namespace VRSketch4.Dialog
{
	public class SettingsWarehouse : PageDlg
	{
		public RectTransform contentRtr;
		public InputFieldWithClick searchInputField;
		public RectTransform keyboardBox, suggestionsRect;
		public Text suggestionsError;
		public Button suggestionsButtonPrefab;
		public Transform componentItemPrefab;
		public float marginTop, componentItemHeight;
		public Transform waitIconPrefab, loadMoreBtnPrefab;
		public GameObject labelNoEdit;

		/// <summary>
		/// Set when results are requested while the page is inactive. PreparePanel reads this flag
		/// and clears it.
		/// </summary>
		bool pending_show_result_page;
		/// <summary>
		/// A pseudo search text: it is shown in the field, but it queries suggestions as empty and
		/// searches private models.
		/// </summary>
		const string PRIVATE_MODELS = "private models ⌂";
		/// <summary>
		/// Textures owned by this page, keyed by model. Each rebuild replaces the dictionary and
		/// destroys textures that were not carried over.
		/// </summary>
		Dictionary<WarehouseData.WarehouseModel, Texture2D> current_icons;
		Transform wait_tr;
		/// <summary>
		/// The value last sent for suggestions, so the same text is not queried twice.
		/// </summary>
		string _last_search_value;


		//
		// Populating the panel
		//

		public override void PreparePanel()
		{
			/* the actual result page is shown upon demand only, because it might need a fetch
			   from the Warehouse */
			bool flag = pending_show_result_page;
			pending_show_result_page = false;

			// An empty or blank field goes back to the keyboard. Otherwise results are shown only
			// if they were deferred.
			if (string.IsNullOrWhiteSpace(searchInputField.text))
				SearchFieldClear();
			else if (flag)
				ShowResultPage();
		}

		void SetSuggestions(string suggestions_string)
		{
			var splitted = suggestions_string.Split(new[]{'\n'}, StringSplitOptions.RemoveEmptyEntries);
			// For example, "chair\ntable\n" gives two suggestions, so three children are needed.
			int suggestions = splitted.Length + 1;   /* one is always "private models" */

			/* clear earlier children up to "suggestions_count" */
			int child_count = suggestionsRect.childCount;
			// Surplus children are destroyed from the end, so the lower indices stay available for
			// reuse.
			for (; child_count > suggestions; ) {
				--child_count;
				suggestionsRect.GetChild(child_count).gameObject.DestroyGameObject();
			}

			suggestionsError.gameObject.SetActive(false);

			float textpos_x = 0f, textpos_y = 0f;
			Rect rect = suggestionsRect.rect;
			var sample_text = suggestionsButtonPrefab.GetComponentInChildren<Text>();
			var gensettings = sample_text.GetGenerationSettings(suggestionsRect.rect.size);
			var textgen = new TextGenerator();

			// Children below child_count are reused. A new button gets its click listener once,
			// and the rich-text flag marks the home button, whose label maps back to
			// PRIVATE_MODELS.
			Button SetButton(int i, string btn_text, bool private_models) {
				Button button;
				if (i < child_count) {
					/* re-use the existing item */
					button = suggestionsRect.GetChild(i).GetComponent<Button>();
					button.gameObject.SetActive(true);
				}
				else {
					button = Instantiate(suggestionsButtonPrefab, suggestionsRect);
					button.onClick.AddListener(() => {
						var label = button.GetComponentInChildren<Text>();
						string search_text = label.supportRichText ? PRIVATE_MODELS : label.text;
						searchInputField.text = search_text;
						ShowResults();
					});
				}
				var txt = button.GetComponentInChildren<Text>();
				txt.supportRichText = private_models;
				txt.text = btn_text;
				return button;
			}

			for (int i = 0; i < splitted.Length; i++) {
				var button = SetButton(i, splitted[i], false);
				// Each button is its text width plus 30 of padding, with 40 between buttons. The
				// first row keeps 142 free on the right for the home button. Buttons that overflow
				// go to a second row at -rect.height, with textpos_y as the x cursor, and any that
				// still don't fit are hidden.
				float width = textgen.GetPreferredWidth(splitted[i], gensettings) + 30f;
				Vector3 pos;
				if (textpos_x + width <= rect.width - 142f/*"private models"*/) {
					pos = new Vector3(textpos_x, 0f, 0f);
					textpos_x += width + 40f;
				}
				else if (textpos_y + width < rect.width) {
					pos = new Vector3(textpos_y, -rect.height, 0f);
					textpos_y += width + 40f;
				}
				else {
					button.gameObject.SetActive(false);
					continue;
				}
				_SetButtonWidth(button, width, pos);
			}

			string home_text = "<size=70>⌂</size>";     /* home symbol */
			float width_for_private_models = 102f;  /* for the home symbol */
			// With no suggestions, the home button shows the full text and widens by its measured
			// width.
			if (splitted.Length == 0) {
				home_text = PRIVATE_MODELS;
				width_for_private_models += textgen.GetPreferredWidth(" private models ", gensettings);
			}
			var home_button = SetButton(splitted.Length, home_text, true);
			// The home button is right-aligned within the suggestions rect.
			_SetButtonWidth(home_button, width_for_private_models, new Vector3(rect.width - width_for_private_models, 0f, 0f));
		}

		static void _SetButtonWidth(Button button, float width, Vector3 pos)
		{
			var rtr = button.transform as RectTransform;
			rtr.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
			rtr.localPosition = pos;
		}

		void SetSuggestionsError(string error)
		{
			/* clear all children */
			for (int child_count = suggestionsRect.childCount; --child_count >= 0;)
				suggestionsRect.GetChild(child_count).gameObject.DestroyGameObject();
			suggestionsError.gameObject.SetActive(true);
			suggestionsError.text = $"Network problem — {error}";
		}

		public void SearchFieldValueChanged(string value)
		{
			value = value == PRIVATE_MODELS ? "" : value.Trim();
			if (value != _last_search_value) {
				_last_search_value = value;
				WarehouseData.QuerySuggestions(value, (bool error, string suggestions) => {
					// The reply is dropped if the keyboard has closed or the text has changed
					// since the query, so stale suggestions never replace current ones.
					SceneLoader.OneShotEvent(() => {
						if (IsKeyboardBoxActive() && searchInputField.text.Trim() == value) {
							if (error)
								SetSuggestionsError(suggestions);
							else
								SetSuggestions(suggestions);
						}
					});
				});
			}
		}

		public void SearchFieldClear()
		{
			searchInputField.text = "";
			_last_search_value = "";
			SetSuggestions("");
			ShowKeyboard();
		}

		bool IsKeyboardBoxActive()
		{
			return searchInputField && keyboardBox.gameObject.activeInHierarchy;
		}

		void ShowKeyboard()
		{
			ClearPage();
			// Without the ability to edit, the keyboard is hidden and the no-edit label is shown.
			bool connected = ExecuteOp.CanExecuteOperations();
			keyboardBox.gameObject.SetActive(connected);
			labelNoEdit.SetActive(!connected);
			if (!connected)
				return;

			// Clicking the results area commits the current search.
			contentRtr.parent.GetComponent<GraphicWithClick>().onPointerDown = ShowResults;
			if (searchInputField.text == PRIVATE_MODELS)
				searchInputField.text = "";
			searchInputField.Select();
		}

		void ShowResults()
		{
			keyboardBox.gameObject.SetActive(false);
			searchInputField.onClick = ShowKeyboard;

			/* the section "Search in the Warehouse" becomes clickable to edit the last search */
			searchInputField.transform.parent.GetComponentInChildren<GraphicWithClick>().onPointerDown = ShowKeyboard;

			ShowResultPage();
		}

		public void OnPressedEnter(object arg)    /* called from keypad */
		{
			ShowResults();
		}

		MaskVerticalLazyList ClearPage()
		{
			var ll = contentRtr.GetComponentInParent<MaskVerticalLazyList>();
			ll.ClearItemsList();
			PopulationDlg.DestroyContent(contentRtr);
			return ll;
		}

		void ShowResultPage()
		{
			// Unity's destroyed-object check, which covers late callbacks from a fetch.
			if (!this || !gameObject)
				return;    /* can be called after the page was closed, ignore then */

			if (!pageActive) {
				pending_show_result_page = true;    /* only when switching to this page */
				return;
			}

			var ll = ClearPage();
			wait_tr = null;

			string search_text = searchInputField.text.Trim();
			if (search_text == "")
				return;

			/* Present the list of models from the Warehouse that match the search text */
			var search_result = WarehouseData.GetSearchResult(
											search_text, search_text == PRIVATE_MODELS);
			// The first display of a search triggers the first page fetch. When it arrives,
			// ShowResultPage rebuilds the list, and CancelWaitIcon is passed as the other
			// callback.
			if (search_result.requested_pages == 0)
				search_result.QueryNextPage(ShowResultPage, CancelWaitIcon);

			int model_count = search_result.models.Length;
			var old_icons = current_icons;
			var our_icons = new Dictionary<WarehouseData.WarehouseModel, Texture2D>();
			current_icons = our_icons;
			float top = marginTop, bottom;

			for (int i = 0; i < model_count; i++) {
				var mdl = search_result.models[i];
				int item_index = i;
				// Here bottom is an item's start and top its end. Item i spans marginTop +
				// i*componentItemHeight to the next multiple.
				bottom = top; top += componentItemHeight;

				Texture2D icon = null;
				// An icon that was already decoded for this model is moved into the new dictionary
				// so it is not destroyed below.
				if (old_icons != null && old_icons.TryGetValue(mdl, out icon) && icon != null)
					our_icons[mdl] = icon;

				int maskitem = -1;
				maskitem = ll.AddItem(bottom, top, new MaskVerticalLazyList.Builder(
							(RectTransform parent, float ytop, float ybottom) => {
								// The item is parented to contentRtr rather than the builder's
								// parent.
								var compItem = Instantiate(componentItemPrefab, contentRtr);
								compItem.localPosition = new Vector3(0f, -ybottom, 0f);
								compItem.GetComponentInChildren<Text>().text = mdl.name;
								compItem.Find("Author").GetComponent<Text>().text = "by " + mdl.author;

								if (mdl.model_size > 0) {
									var x = compItem.gameObject.AddComponent<HintInPopupDialog>();
									x.hint = T_PlaceWarehouseModel.GetModelSizeHint(mdl.model_size);
								}

								var button = compItem.GetComponent<GraphicWithClick>();
								button.onPointerDown = () => {
									ll.ScrollToBringItemIntoView(maskitem);
									StartCoroutine(PlaceWarehouseModel(PopupDialogCanvas.most_recent_ctrl, compItem, mdl));
								};

								// Alternating alpha gives striped rows.
								button.color = new Color(1f, 1f, 1f, (item_index % 2 == 0) ? 0.4f : 0.6f);

								if (icon != null) {
									ApplyIcon(compItem, icon);
								}
								else {
									SceneLoader.StartCustomCoroutine(AddMissingIcon(mdl, compItem));
								}

								return compItem.gameObject;
							}));
			}

			/* delete the remaining icons */
			if (old_icons != null)
				foreach (var kv in old_icons)
					if (!our_icons.ContainsKey(kv.Key))
						kv.Value.DestroyTexture();

			/* finish with either "Loading more from the Warehouse" or "Load more from the Warehouse" */
			if (search_result.requested_pages > search_result.got_pages) {
				// While a page is still pending, a spinner sits below the last item. Otherwise a
				// load-more button sits there.
				wait_tr = Instantiate(waitIconPrefab, contentRtr);
				wait_tr.localPosition = new Vector3(contentRtr.rect.width * 0.5f, -top, 0f);
			}
			else {
				var load = Instantiate(loadMoreBtnPrefab, contentRtr);
				load.localPosition = new Vector3(contentRtr.rect.width * 0.5f, -top, 0f);
				load.GetComponentInChildren<Button>().onClick.AddListener(() => {
					// The next page is requested first, so the immediate rebuild sees more pages
					// requested than received and shows the spinner.
					search_result.QueryNextPage(ShowResultPage, CancelWaitIcon);
					ShowResultPage();
				});
			}
		}

		void CancelWaitIcon()
		{
			if (wait_tr != null)
				wait_tr.gameObject.DestroyGameObject();
			wait_tr = null;
		}

		static int frame_of_most_recent_icon_load;

		IEnumerator AddMissingIcon(WarehouseData.WarehouseModel mdl, Transform comp_item)
		{
			yield return null;

			// Only one icon is decoded per frame, across all items.
			while (frame_of_most_recent_icon_load == Time.frameCount) {
				/* only perform one icon per frame: we might have many icons to read, so that
				   would clog Unity's thread pool. */
				yield return null;
			}
			frame_of_most_recent_icon_load = Time.frameCount;

			void InvokedLater()
			{
				// The page may have closed, or the lazy list may have destroyed the row, before
				// the thumbnail arrives.
				if (!this || !gameObject || !comp_item)
					return;

				Texture2D icon;
				// Another row may already have decoded this model's texture. A new texture goes
				// into current_icons so that the next rebuild either keeps it or destroys it.
				if (!current_icons.TryGetValue(mdl, out icon)) {
					icon = new Texture2D(1, 1);
					icon.LoadImage(mdl.thumbnail_data);
					current_icons[mdl] = icon;
				}
				ApplyIcon(comp_item, icon);
			}

			// If the thumbnail bytes are not downloaded yet, loading is deferred to the model's
			// ready callback.
			if (mdl.thumbnail_data != null)
				InvokedLater();
			else
				mdl.thumbnail_ready_callback = InvokedLater;
		}

		void ApplyIcon(Transform compItem, Texture2D icon)
		{
			if (compItem) {
				var rawimage = compItem.GetComponentInChildren<RawImage>();
				rawimage.texture = icon;
				rawimage.color = Color.white;   /* default is color 0.4 even when no icon */
			}
		}


		//
		// Actually placing a Warehouse model
		//

		IEnumerator PlaceWarehouseModel(BaroqueUI.Controller ctrl, Transform compItem, WarehouseData.WarehouseModel mdl)
		{
			yield return null;

			if (!ctrl || ExecuteOp.ReportIfWeCannotExecuteOperations())
				yield break;

			// Any following tool and all trackers are stopped before placement starts.
			ToolBase.CancelFollowTool();
			PopupDialogTool.StopAllTrackers();

			var tool = GetComponentInChildren<T_PlaceWarehouseModel>();
			tool.mdl = mdl;
			var mask = compItem.Find("Mask").gameObject;
			mask.SetActive(true);
			// The row stays masked while the tool runs, and the tool calls reenable to unmask it.
			tool.reenable = () => {
				if (mask)
					mask.SetActive(false);
			};
			ToolBase.StartUsingTool(tool, ctrl, false);
		}

	}
}
