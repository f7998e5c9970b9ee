/*
 * Handles mouse input on a TreeView of IdbNode, PatchTypeNode, PatchNode and SubpatchNode items.
 * It keeps a multi-selection list, _newIdbTreeSelectedNodes, in step with the Selected and Focused
 * flags of the nodes. Mouse-down picks one of three modes: a plain click, a Ctrl toggle, or a
 * Shift range, where a range only spans subpatches of one patch or patches of one kind in
 * _currentIdb. Mouse-move does one of two things. In agents mode, once the captured pointer leaves
 * the tree, it starts a file-copy drag. Otherwise it draws an over- or underline on the hovered
 * subpatch as a drop marker. Mouse-up either reorders pitch sections through _projectService or
 * collapses the selection to the tree's SelectedItem, then releases capture and resets
 * _prevTextBlock, _canCopyFile and _dragDropEffects.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ColorConverter = System.Windows.Media.ColorConverter;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Microsoft.Win32;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Q_Midi.Model;
using Q_Midi.Utility;


namespace Q_Midi.ViewModel
{
	/// <summary>
	/// InstrumentTree ViewModel
	/// </summary>
	public partial class InstrumentTreeViewModel : ViewModelBase
	{
		#region Event Handler

		/// <summary>
		/// PreviewMouseDown Command Handler
		/// </summary>
		/// <param name="e"></param>
		private void ExecuteNewIdbTreePreviewMouseDown(MouseEventArgs e)
		{
			// Only events whose Source is the TreeView itself are handled; anything else returns
			// without touching the selection.
			TreeView tree = e.Source as TreeView;
			if (tree == null)
			{
				return;
			}

			if (e.LeftButton == MouseButtonState.Pressed)
			{
				// GetPosition(null) stores the press point relative to the root element rather
				// than the tree.
				_mouseDownStartPosition = e.GetPosition(null);
				Point pistion = e.GetPosition(tree);

				// Hit-tests the tree at the pointer to find the TreeViewItem under it; a press on
				// empty space changes nothing.
				TreeViewItem item2 = UiUtility.TryFindFromPoint<TreeViewItem>(tree, pistion);

				if (item2 == null)
				{
					return;
				}

				item2.Focus();

				Point relative = e.GetPosition(item2);
				// The mouse is captured only when the press is 18 or more units right of the
				// item's left edge. Presses nearer the edge leave moves outside the tree unrouted
				// to it.
				if (relative.X >= 18)
				{	//	20151031
					tree.CaptureMouse();
				}

				// Patch and subpatch nodes go through the multi-selection rules below; patch-type
				// and file nodes are handled further down with single selection only.
				if ((item2.DataContext is SubpatchNode) || (item2.DataContext is PatchNode))
				{
					ICustomTreeNode node = (ICustomTreeNode)item2.DataContext;

					// Despite its name, this flag stays true only when every selected node is the
					// same kind as the clicked one. Any PatchTypeNode or IdbNode in the selection,
					// or a node of the other kind, sets it false. An empty selection leaves it
					// true. Example: selection {SubpatchNode A} and a click on PatchNode P gives
					// false.
					bool containsOtherType = true;
					foreach (ICustomTreeNode node1 in _newIdbTreeSelectedNodes)
					{
						if ((node1 is PatchTypeNode) || (node1 is IdbNode))
						{
							containsOtherType = false;
							break;
						}
						else
						{
							if (node is SubpatchNode)
							{	//	発音記号Node
								if (!(node1 is SubpatchNode))
								{	//	目的SelectedNodeが持っていない
									containsOtherType = false;
									break;
								}
							}

							if (node is PatchNode)
							{
								if (!(node1 is PatchNode))
								{
									containsOtherType = false;
									break;
								}
							}
						}
					}

					//	異種Nodeが入ったら、Clearする。
					if (containsOtherType == false)
					{
						// When kinds are mixed and the clicked node is already selected, only
						// focus moves to it and the selection is kept. Otherwise everything is
						// cleared and the clicked node becomes the sole selection.
						bool isOthers = true;
						if (_newIdbTreeSelectedNodes.Contains(node))
						{	//	MouseDownで指定したモノの中にいる
							isOthers = false;
							foreach (ICustomTreeNode node1 in _newIdbTreeSelectedNodes)
							{
								node1.Focused = false;
							}
							node.Focused = true;
						}

						if (!isOthers)
						{
							return;
						}

						//	チェック
						foreach (IdbNode node5 in _idbFileNodes)
						{
							node5.Selected = false;
							node5.Focused = false;

							foreach (PatchTypeNode node2 in node5.PatchTypeNodes)
							{
								node2.Selected = false;
								node2.Focused = false;

								foreach (PatchNode node3 in node2.PatchNodes)
								{
									node3.Selected = false;
									node3.Focused = false;

									foreach (SubpatchNode node4 in node3.SubpatchNodes)
									{
										node4.Selected = false;
										node4.Focused = false;
									}
								}
							}
						}

						node.Selected = true;
						node.Focused = true;

						_newIdbTreeSelectedNodes.Clear();
						_newIdbTreeSelectedNodes.Add(node);

						return;
					}



					// Ctrl toggles only the clicked node. Focus is cleared tree-wide so that
					// exactly the clicked node ends up focused.
					if (CtrlKeyIsPressed())
					{
						foreach (IdbNode idbNode in _idbFileNodes)
						{
							idbNode.Focused = false;

							foreach (PatchTypeNode patchTypeNode in idbNode.PatchTypeNodes)
							{
								patchTypeNode.Focused = false;

								foreach (PatchNode patchNode in patchTypeNode.PatchNodes)
								{
									patchNode.Focused = false;

									foreach (SubpatchNode subpatchNode in patchNode.SubpatchNodes)
									{
										subpatchNode.Focused = false;
									}
								}
							}
						}

						// The list is updated from the new Selected value, so the list and the
						// flags stay in step.
						node.Selected = (!node.Selected);
						node.Focused = true;

						if (node.Selected)
						{
							_newIdbTreeSelectedNodes.Add(node);
						}
						else
						{
							_newIdbTreeSelectedNodes.Remove(node);
						}

						return;
					}
					if (ShiftKeyIsPressed())
					{
						// With an empty selection, Shift does nothing and control falls through to
						// the final return.
						if (_newIdbTreeSelectedNodes.Count > 0)
						{
							if (node is SubpatchNode)
							{
								ICustomTreeNode prevNode = null;
								// The anchor of the range is the first selected node when
								// IsConsecutive returns true for the list, and the last one
								// otherwise.
								if (IsConsecutive(_newIdbTreeSelectedNodes))
								{
									prevNode = _newIdbTreeSelectedNodes[0];
								}
								else
								{
									prevNode = _newIdbTreeSelectedNodes[_newIdbTreeSelectedNodes.Count - 1];
								}

								if (prevNode is SubpatchNode)
								{
									SubpatchNode prevSubpatchNode = prevNode as SubpatchNode;
									// Both ends are mapped to their owning PatchNode; a subpatch
									// range is only built when both share the same patch.
									PatchNode prevPatchNode = GetPatchNode(_idbFileNodes, prevSubpatchNode);

									SubpatchNode currentSubpatchNode = node as SubpatchNode;
									PatchNode currentPatchNode = GetPatchNode(_idbFileNodes, currentSubpatchNode);

									if (prevPatchNode == currentPatchNode)
									{
										foreach (SubpatchNode snode in prevPatchNode.SubpatchNodes)
										{
											snode.Selected = false;
											snode.Focused = false;
										}

										// Example: anchor at index 5 and clicked node at index 2
										// give istart 2 and iend 5. Nodes 2 through 5 are
										// selected, and only node 2 is focused.
										int findex = prevPatchNode.SubpatchNodes.IndexOf(prevSubpatchNode);
										int index = currentPatchNode.SubpatchNodes.IndexOf(currentSubpatchNode);

										int istart = System.Math.Min(findex, index);
										int iend = System.Math.Max(findex, index);

										// The list is rebuilt in ascending tree order whichever
										// direction the range was dragged.
										_newIdbTreeSelectedNodes.Clear();
										for (int i = istart; i <= iend; i++)
										{
											prevPatchNode.SubpatchNodes[i].Selected = true;

											if (i == index)
											{
												prevPatchNode.SubpatchNodes[i].Focused = true;
											}
											else
											{
												prevPatchNode.SubpatchNodes[i].Focused = false;
											}

											_newIdbTreeSelectedNodes.Add(prevPatchNode.SubpatchNodes[i]);
										}
										
										return;
									}
									else
									{	//	発音記号は、パッチ、楽器が違えば範囲指定できない
										// Subpatches under different patches cannot form a range,
										// so the selection is reset to just the clicked node.
										foreach (ICustomTreeNode node1 in _newIdbTreeSelectedNodes)
										{
											node1.Focused = false;
											node1.Selected = false;
										}
										_newIdbTreeSelectedNodes.Clear();
										node.Selected = true;
										node.Focused = true;
										_newIdbTreeSelectedNodes.Add(node);

										return;
									}
								}
								else
								{
									// When the anchor is not a subpatch, the event is marked
									// handled and the selection is left as it was.
									e.Handled = true;

									return;
								}
							}
							else if (node is PatchNode)
							{
								PatchNode currentPatchNode = node as PatchNode;
								bool isQ10 = false;

								// For patch ranges the anchor is always the last node added to the
								// selection; a non-patch anchor resets to a single selection.
								PatchNode prevPatchNode = _newIdbTreeSelectedNodes[_newIdbTreeSelectedNodes.Count - 1] as PatchNode;
								if (prevPatchNode == null)
								{
									foreach (ICustomTreeNode node1 in _newIdbTreeSelectedNodes)
									{
										node1.Focused = false;
										node1.Selected = false;
									}
									_newIdbTreeSelectedNodes.Clear();
									node.Selected = true;
									node.Focused = true;
									_newIdbTreeSelectedNodes.Add(node);

									return;
								}

								if (prevPatchNode != null)
								{
									// The Tag decides the kind. A range is built only when both
									// ends are Instruments or both are Percussions, using their
									// positions in _currentIdb. Example: indices 7 and 3 select
									// instruments 3 through 7.
									Instrument prevInstrument = prevPatchNode.Tag as Instrument;
									if (prevInstrument != null)
									{
										Instrument currentInstrument = currentPatchNode.Tag as Instrument;
										if (currentInstrument != null)
										{
											isQ10 = true;

											foreach (ICustomTreeNode node1 in _newIdbTreeSelectedNodes)
											{
												node1.Focused = false;
												node1.Selected = false;
											}
											_newIdbTreeSelectedNodes.Clear();

											int prevIndex = _currentIdb.Instruments.IndexOf(prevInstrument);
											int currentIndex = _currentIdb.Instruments.IndexOf(currentInstrument);
											int istart = System.Math.Min(prevIndex, currentIndex);
											int iend = System.Math.Max(prevIndex, currentIndex);

											for (int i = istart; i <= iend; i++)
											{
												// Each model item is mapped back to its tree node.
												// Items without a node are skipped, so the list can
												// be shorter than the index range.
												PatchNode pnode = GetPatchNode(_currentIdb.Instruments[i]);
												if (pnode != null)
												{
													_newIdbTreeSelectedNodes.Add(pnode);
													pnode.Selected = true;

													// Only the clicked patch gets focus; the others lost
													// it when the old selection was cleared above.
													if (i == currentIndex)
													{
														pnode.Focused = true;
													}
												}
											}
										}
									}
									else
									{
										Percussion prevPercussion = prevPatchNode.Tag as Percussion;
										if (prevPercussion != null)
										{
											Percussion currentPercussion = currentPatchNode.Tag as Percussion;
											if (currentPercussion != null)
											{
												isQ10 = true;

												foreach (ICustomTreeNode node1 in _newIdbTreeSelectedNodes)
												{
													node1.Focused = false;
													node1.Selected = false;
												}
												_newIdbTreeSelectedNodes.Clear();

												int prevIndex = _currentIdb.Percussions.IndexOf(prevPercussion);
												int currentIndex = _currentIdb.Percussions.IndexOf(currentPercussion);
												int istart = System.Math.Min(prevIndex, currentIndex);
												int iend = System.Math.Max(prevIndex, currentIndex);

												for (int i = istart; i <= iend; i++)
												{
													PatchNode pnode = GetPatchNode(_currentIdb.Percussions[i]);
													if (pnode != null)
													{
														_newIdbTreeSelectedNodes.Add(pnode);
														pnode.Selected = true;

														if (i == currentIndex)
														{
															pnode.Focused = true;
														}
													}
												}
											}
										}
									}
								}

								// isQ10 stays false when the anchor and the clicked patch are of
								// different kinds or lack a matching Tag. The click is then
								// treated like a plain click.
								if (!isQ10)
								{
									bool isOthers = true;
									if (_newIdbTreeSelectedNodes.Contains(node))
									{	//	MouseDownで指定したモノの中にいる
										isOthers = false;
										foreach (ICustomTreeNode node1 in _newIdbTreeSelectedNodes)
										{
											node1.Focused = false;
										}
										node.Focused = true;
									}

									if (!isOthers)
									{
										return;
									}

									//	チェック
									foreach (IdbNode node5 in _idbFileNodes)
									{
										node5.Selected = false;
										node5.Focused = false;

										foreach (PatchTypeNode node2 in node5.PatchTypeNodes)
										{
											node2.Selected = false;
											node2.Focused = false;

											foreach (PatchNode node3 in node2.PatchNodes)
											{
												node3.Selected = false;
												node3.Focused = false;

												foreach (SubpatchNode node4 in node3.SubpatchNodes)
												{
													node4.Selected = false;
													node4.Focused = false;
												}
											}
										}
									}

									node.Selected = true;
									node.Focused = true;

									_newIdbTreeSelectedNodes.Clear();
									_newIdbTreeSelectedNodes.Add(node);

									return;
								}
							}

							//	ここに来ていたら他種なので何もしない
						}
					}
					else
					{
						// A plain click on an already-selected node keeps the whole selection and
						// only moves focus. The mouse-move drag code can then still use every
						// selected node until mouse-up collapses the selection.
						bool isOthers = true;
						if (_newIdbTreeSelectedNodes.Contains(node))
						{	//	MouseDownで指定したモノの中にいる
							isOthers = false;
							foreach (ICustomTreeNode node1 in _newIdbTreeSelectedNodes)
							{
								node1.Focused = false;
							}
							node.Focused = true;
						}

						if (!isOthers)
						{
							return;
						}

						//	チェック
						foreach (IdbNode node5 in _idbFileNodes)
						{
							node5.Selected = false;
							node5.Focused = false;

							foreach (PatchTypeNode node2 in node5.PatchTypeNodes)
							{
								node2.Selected = false;
								node2.Focused = false;

								foreach (PatchNode node3 in node2.PatchNodes)
								{
									node3.Selected = false;
									node3.Focused = false;

									foreach (SubpatchNode node4 in node3.SubpatchNodes)
									{
										node4.Selected = false;
										node4.Focused = false;
									}
								}
							}
						}

						node.Selected = true;
						node.Focused = true;

						_newIdbTreeSelectedNodes.Clear();
						_newIdbTreeSelectedNodes.Add(node);
					}

					return;
				}

				if ((item2.DataContext is PatchTypeNode) || (item2.DataContext is IdbNode))
				{	// Add20160210
					// For file and patch-type rows, only a press that lands on a TextBlock changes
					// the selection. A press elsewhere on the row leaves it unchanged.
					if (!(e.OriginalSource is TextBlock))
					{
						return;
					}

					//	チェック
					foreach (IdbNode node5 in _idbFileNodes)
					{
						node5.Selected = false;
						node5.Focused = false;

						foreach (PatchTypeNode node2 in node5.PatchTypeNodes)
						{
							node2.Selected = false;
							node2.Focused = false;

							foreach (PatchNode node3 in node2.PatchNodes)
							{
								node3.Selected = false;
								node3.Focused = false;

								foreach (SubpatchNode node4 in node3.SubpatchNodes)
								{
									node4.Selected = false;
									node4.Focused = false;
								}
							}
						}
					}

					_newIdbTreeSelectedNodes.Clear();

					if (item2.DataContext is PatchNode)
					{
						PatchNode patchNode = item2.DataContext as PatchNode;
						patchNode.Selected = true;
						patchNode.Focused = true;

						_newIdbTreeSelectedNodes.Add(patchNode);
					}
					else if (item2.DataContext is PatchTypeNode)
					{
						PatchTypeNode patchTypeNode = item2.DataContext as PatchTypeNode;
						patchTypeNode.Selected = true;
						patchTypeNode.Focused = true;

						_newIdbTreeSelectedNodes.Add(patchTypeNode);
					}
					else if (item2.DataContext is IdbNode)
					{
						IdbNode idbNode = item2.DataContext as IdbNode;
						idbNode.Selected = true;
						idbNode.Focused = true;

						_newIdbTreeSelectedNodes.Add(idbNode);
					}
				}
			}
		}


		/// <summary>
		/// MouseMove Command Handler
		/// </summary>
		/// <param name="e"></param>
		private void ExecuteNewIdbTreeMouseMove(MouseEventArgs e)
		{
			// Mouse moves are forwarded to the third variant of the move handler.
			ExecuteNewIdbTreeMouseMove3(e);
		}

		/// <summary>
		/// QueryContinueDrag Event Handler
		/// </summary>
		/// <param name="e"></param>
		void TreeView_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
		{
			// In agents mode, the drag is cancelled at the next query once _canCopyFile is false.
			// The move handler sets _canCopyFile true just before starting the drag, and MouseUp2
			// sets it back to false.
			if ((_isAgentsMode == true) && (_canCopyFile == false))
			{
				// コピー不許可の場合は、ドラッグを取り消す。
				e.Action = DragAction.Cancel;
				e.Handled = true;
			}
		}

		/// <summary>
		/// MouseMove Command Handler2
		/// </summary>
		/// <param name="e"></param>
		private void ExecuteNewIdbTreeMouseMove2(MouseEventArgs e)
		{
			TreeView tree = e.Source as TreeView;
			Point p = e.GetPosition(tree);

			if (e.LeftButton == MouseButtonState.Pressed)
			{
				// Drag Drop Start
				if (_isAgentsMode)
				{
					// Because the mouse is captured on press, moves outside the tree still arrive
					// here. A drag starts only once the held pointer leaves the tree's bounds.
					if ((p.X < 0) || (tree.ActualWidth < p.X) || (p.Y < 0) || (tree.ActualHeight < p.Y))
					{
						if (_newIdbTreeSelectedNodes.Count <= 0)
						{
							return;
						}

						// Paths are gathered without duplicates, in the order they are first met,
						// using a linear Contains check.
						List<string> sourceFilePaths = new List<string>();


						foreach (ICustomTreeNode node in _newIdbTreeSelectedNodes)
						{
							SubpatchNode node2 = node as SubpatchNode;
							if (node2 != null)
							{
								string filePath = string.Empty;

								// A subpatch's Tag is either a PitchSection or a Timbre, and
								// either may lack a SourceFile. Such nodes add no path.
								PitchSection pitchSection = node2.Tag as PitchSection;
								if ((pitchSection != null) && (pitchSection.SourceFile != null))
								{
									filePath = pitchSection.SourceFile.FilePath;
								}
								else
								{
									Timbre timbre = node2.Tag as Timbre;
									if ((timbre != null) && (timbre.SourceFile != null))
									{
										filePath = timbre.SourceFile.FilePath;
									}
								}

								if (filePath != string.Empty)
								{
									if (!sourceFilePaths.Contains(filePath))
									{
										sourceFilePaths.Add(filePath);
									}
								}
							}
							else
							{
								// A patch contributes every pitch section file of its Instrument
								// or every timbre file of its Percussion.
								PatchNode node3 = node as PatchNode;
								if (node3 != null)
								{
									Instrument instrument = node3.Tag as Instrument;
									if (instrument != null)
									{
										foreach (PitchSection pitchSection1 in instrument.PitchSections)
										{
											if (pitchSection1.SourceFile != null)
											{
												if (!sourceFilePaths.Contains(pitchSection1.SourceFile.FilePath))
												{
													sourceFilePaths.Add(pitchSection1.SourceFile.FilePath);
												}
											}
										}
									}
									else
									{
										Percussion percussion = node3.Tag as Percussion;
										if (percussion != null)
										{
											foreach (Timbre timbre1 in percussion.Timbres)
											{
												if (timbre1.SourceFile != null)
												{
													if (!sourceFilePaths.Contains(timbre1.SourceFile.FilePath))
													{
														sourceFilePaths.Add(timbre1.SourceFile.FilePath);
													}
												}
											}
										}
									}
								}
								else
								{
									// A patch type contributes the files of all its patches,
									// gathered by the same rules as a single patch.
									PatchTypeNode node4 = node as PatchTypeNode;
									if (node4 != null)
									{
										foreach (PatchNode patchNode in node4.PatchNodes)
										{
											Instrument instrument = patchNode.Tag as Instrument;
											if (instrument != null)
											{
												foreach (PitchSection pitchSection1 in instrument.PitchSections)
												{
													if (pitchSection1.SourceFile != null)
													{
														if (!sourceFilePaths.Contains(pitchSection1.SourceFile.FilePath))
														{
															sourceFilePaths.Add(pitchSection1.SourceFile.FilePath);
														}
													}
												}
											}
											else
											{
												Percussion percussion = patchNode.Tag as Percussion;
												if (percussion != null)
												{
													foreach (Timbre timbre1 in percussion.Timbres)
													{
														if (timbre1.SourceFile != null)
														{
															if (!sourceFilePaths.Contains(timbre1.SourceFile.FilePath))
															{
																sourceFilePaths.Add(timbre1.SourceFile.FilePath);
															}
														}
													}
												}
											}
										}
									}
									else
									{
										// A file node contributes the sources of every instrument
										// and every percussion in its IdbFile.
										IdbNode node5 = node as IdbNode;
										if (node5 != null)
										{
											IdbFile idbFile = node5.Tag as IdbFile;
											if (idbFile != null)
											{
												foreach (Instrument instrument in idbFile.Instruments)
												{
													foreach (PitchSection pitchSection1 in instrument.PitchSections)
													{
														if (pitchSection1.SourceFile != null)
														{
															if (!sourceFilePaths.Contains(pitchSection1.SourceFile.FilePath))
															{
																sourceFilePaths.Add(pitchSection1.SourceFile.FilePath);
															}
														}
													}
												}

												foreach (Percussion percussion in idbFile.Percussions)
												{
													foreach (Timbre timbre1 in percussion.Timbres)
													{
														if (timbre1.SourceFile != null)
														{
															if (!sourceFilePaths.Contains(timbre1.SourceFile.FilePath))
															{
																sourceFilePaths.Add(timbre1.SourceFile.FilePath);
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}

						// If no selected node yields a path, no drag is started.
						if (sourceFilePaths.Count <= 0)
						{
							return;
						}

						// The paths are offered as a file drop list, so a drop target receives
						// them as file copies.
						DataObject dragData = new DataObject();
						StringCollection sc = new StringCollection();
						sc.AddRange(sourceFilePaths.ToArray());
						dragData.SetFileDropList(sc);

						_canCopyFile = true;
						// The cancel handler is attached only for the duration of DoDragDrop,
						// which blocks until the drop ends, and is detached right after.
						tree.QueryContinueDrag += new QueryContinueDragEventHandler(TreeView_QueryContinueDrag);
						DragDrop.DoDragDrop(tree, dragData, DragDropEffects.Copy);

						tree.QueryContinueDrag -= new QueryContinueDragEventHandler(TreeView_QueryContinueDrag);

						// After the drag, focus and capture return to the tree so that later moves
						// and the release are routed to it.
						Console.WriteLine("Copy " + sourceFilePaths.Count + " files");
						tree.Focus();
						if (!tree.IsMouseCaptured)
						{
							tree.CaptureMouse();
						}

						return;
					}
				}
				// ↑agent

				//
				// 上移動、下移動
				//
				TreeViewItem selectedItem = UiUtility.TryFindFromPoint<TreeViewItem>(tree, p);
				// When no drag starts, the hovered subpatch shows where a move would drop. Only
				// one TextBlock carries a marker at a time, tracked in _prevTextBlock.
				if (selectedItem != null)
				{
					if (_newIdbTreeSelectedNodes.Count <= 0)
					{
						return;
					}

					SubpatchNode subpatchNode = selectedItem.DataContext as SubpatchNode;
					// Hovering a non-subpatch or an already-selected subpatch clears the previous
					// marker and shows none.
					if ((subpatchNode == null) || _newIdbTreeSelectedNodes.Contains(subpatchNode))
					{
						if (_prevTextBlock != null)
						{
							_prevTextBlock.TextDecorations = null;
						}

						return;
					}

					TextBlock textBlock = UiUtility.FindVisualChild<TextBlock>(selectedItem);
					if (textBlock != null)
					{
						if (_prevTextBlock != null)
						{
							_prevTextBlock.TextDecorations = null;
						}

						// The tree's SelectedItem is the reference point. A marker is shown only
						// when it and the hovered node share a parent patch.
						SubpatchNode prevSubpatchNode = tree.SelectedItem as SubpatchNode;

						PatchNode prevPatchNode = GetPatchNode(_idbFileNodes, prevSubpatchNode);
						PatchNode currentPatchNode = GetPatchNode(_idbFileNodes, subpatchNode);

						if (prevPatchNode == currentPatchNode)
						{
							int prev = prevPatchNode.SubpatchNodes.IndexOf(prevSubpatchNode);
							int index = currentPatchNode.SubpatchNodes.IndexOf(subpatchNode);

							// Example: with the selected item at index 4, hovering index 1 draws
							// an overline (drop above), and hovering index 6 draws an underline
							// (drop below).
							if (index < prev)
							{	//	上に移動
								textBlock.TextDecorations = System.Windows.TextDecorations.OverLine;
							}
							else
							{	//	下に移動
								textBlock.TextDecorations = System.Windows.TextDecorations.Underline;
							}

							_prevTextBlock = textBlock;
							return;
						}
						else
						{
							// For a different patch, the old marker was already cleared above;
							// forgetting it here means mouse-up will not reorder.
							_prevTextBlock = null;
							return;
						}
					}
				}
				else
				{
					if (_prevTextBlock != null)
					{
						_prevTextBlock.TextDecorations = null;
					}
				}
			}
		}

		/// <summary>
		/// MouseUp Command Handler
		/// </summary>
		/// <param name="e"></param>
		private void ExecuteNewIdbTreeMouseUp(MouseButtonEventArgs e)
		{
			// ドラッグ＆ドロップ
			TreeView tree = e.Source as TreeView;
			// Only releases whose source is the tree itself are handled.
			if (tree == null)
			{
				return;
			}

			if ((e.ChangedButton == MouseButton.Left) && (e.ButtonState == MouseButtonState.Released))
			{
				// A plain left release collapses any multi-selection to the tree's own
				// SelectedItem. Ctrl and Shift releases keep the selection built on press.
				if ((CtrlKeyIsPressed() == false) && (ShiftKeyIsPressed() == false))
				{
					//	20151101 Start
					//
					//	チェック
					foreach (IdbNode node5 in _idbFileNodes)
					{
						node5.Selected = false;
						node5.Focused = false;

						foreach (PatchTypeNode node2 in node5.PatchTypeNodes)
						{
							node2.Selected = false;
							node2.Focused = false;

							foreach (PatchNode node3 in node2.PatchNodes)
							{
								node3.Selected = false;
								node3.Focused = false;

								foreach (SubpatchNode node4 in node3.SubpatchNodes)
								{
									node4.Selected = false;
									node4.Focused = false;
								}
							}
						}
					}

					if (tree.SelectedItem != null)
					{
						ICustomTreeNode node3 = tree.SelectedItem as ICustomTreeNode;
						node3.Selected = true;
						node3.Focused = true;

						_newIdbTreeSelectedNodes.Clear();
						_newIdbTreeSelectedNodes.Add(node3);
					}
					//	20151101 End
				}
			}

			// Capture taken on press is released, and the drag effect is reset for the next
			// gesture.
			if (tree.IsMouseCaptured)
			{
				tree.ReleaseMouseCapture();
			}

			_dragDropEffects = System.Windows.DragDropEffects.None;
		}

		private void ExecuteNewIdbTreeMouseUp2(MouseButtonEventArgs e)
		{
			// Releases whose source is not the tree itself return at once, before any capture is
			// released.
			TreeView tree = e.Source as TreeView;
			if (tree == null)
			{
				return;
			}

			// This variant releases capture at once and again at the end. It acts only on a plain
			// left release inside the tree bounds.
			tree.ReleaseMouseCapture();

			Point p = e.GetPosition(tree);

			if ((e.ChangedButton == MouseButton.Left) && 
				(CtrlKeyIsPressed() == false) && (ShiftKeyIsPressed() == false) &&
				(0 <= p.X) && (p.X <= tree.ActualWidth) && (0 <= p.Y) && (p.Y <= tree.ActualHeight))
			{
				// A marker left by the move handler means a subpatch move is pending. Without one,
				// the selection is collapsed as in the other release handler.
				if (_prevTextBlock != null)
				{
					if (_newIdbTreeSelectedNodes.Count > 0)
					{
						#region 探査規定順で整序
						// Selected subpatches are insertion-sorted by their index within their own
						// patch, and other node kinds are dropped. Example: indices 5, 2, 7 give
						// 5; then 2 goes before 5; then 7 goes after 5, so the result is 2, 5, 7.
						List<SubpatchNode> subpatchNodes = new List<SubpatchNode>();

						foreach (ICustomTreeNode node2 in _newIdbTreeSelectedNodes)
						{
							SubpatchNode node = node2 as SubpatchNode;
							if (node != null)
							{
								PatchNode patchNode2 = GetPatchNode(_idbFileNodes, node);
								int index = patchNode2.SubpatchNodes.IndexOf(node);
								if (subpatchNodes.Count <= 0)
								{
									subpatchNodes.Add(node);
								}
								else
								{
									bool found = false;
									for (int i = subpatchNodes.Count - 1; i >= 0; i--)
									{
										SubpatchNode s1 = subpatchNodes[i];
										int index2 = patchNode2.SubpatchNodes.IndexOf(s1);
										if (index > index2)
										{
											found = true;
											subpatchNodes.Insert(i + 1, node);
											break;
										}
									}
									if (!found)
									{
										subpatchNodes.Insert(0, node);
									}
								}
							}
						}
						#endregion

						//	チェック
						TreeViewItem selectedItem = UiUtility.TryFindFromPoint<TreeViewItem>(tree, p);
						if (selectedItem != null)
						{
							SubpatchNode thisSubpatchNode = selectedItem.DataContext as SubpatchNode;
							if (thisSubpatchNode != null)
							{
								// Here found is true when the drop target is not one of the moved
								// subpatches; dropping onto a moved subpatch does nothing.
								bool found = true;
								foreach (SubpatchNode node in subpatchNodes)
								{
									if (thisSubpatchNode == node)
									{
										found = false;
										break;
									}
								}
								if (found)
								{
									PatchNode thisPatchNode = GetPatchNode(_idbFileNodes, thisSubpatchNode);
									int newIndex = -1;

									TextBlock textBlock = UiUtility.TryFindFromPoint<TextBlock>(tree, p);
									if (textBlock != null)
									{
										// Overline and underline both target the drop node's own
										// index; a TextBlock without a marker cancels the move.
										if (textBlock.TextDecorations == System.Windows.TextDecorations.OverLine)
										{
											newIndex = thisPatchNode.SubpatchNodes.IndexOf(thisSubpatchNode);
										}
										else if (textBlock.TextDecorations == System.Windows.TextDecorations.Underline)
										{
											newIndex = thisPatchNode.SubpatchNodes.IndexOf(thisSubpatchNode);
										}
										else
										{
											if (_prevTextBlock != null)
											{
												_prevTextBlock.TextDecorations = null;
											}
											tree.ReleaseMouseCapture();

											return;
										}

										// Only pitch sections of an Instrument are reordered;
										// percussion patches clear the marker and stop.
										Instrument instrument = thisPatchNode.Tag as Instrument;
										if (instrument == null)
										{
											if (_prevTextBlock != null)
											{
												_prevTextBlock.TextDecorations = null;
											}
											tree.ReleaseMouseCapture();
											return;
										}

										// The lowest selected index decides the direction.
										// Downward moves walk the sorted list forward, and upward
										// moves walk it backward. Each node's index is looked up
										// again before its exchange call. When the source and
										// target indices are equal, nothing is exchanged.
										int sourceIndex = thisPatchNode.SubpatchNodes.IndexOf(subpatchNodes[0]);
										if (sourceIndex < newIndex)
										{
											for (int i = 0; i < subpatchNodes.Count; i++)
											{
												SubpatchNode sn = subpatchNodes[i];
												int thisIndex = thisPatchNode.SubpatchNodes.IndexOf(sn);
												_projectService.ExchangePitchSectionIndex(instrument, thisIndex, newIndex);
											}
										}
										else if (sourceIndex > newIndex)
										{
											for (int i = subpatchNodes.Count - 1; i >= 0; i--)
											{
												SubpatchNode sn = subpatchNodes[i];
												int thisIndex = thisPatchNode.SubpatchNodes.IndexOf(sn);
												_projectService.ExchangePitchSectionIndex(instrument, thisIndex, newIndex);
											}
										}
									}
								}
							}
						}
					}
				}
				else
				{
					//	20151101 Start
					//
					//	チェック
					foreach (IdbNode node5 in _idbFileNodes)
					{
						// With no marker pending, every node's flags are cleared before the tree's
						// SelectedItem becomes the only selection.
						node5.Selected = false;
						node5.Focused = false;

						foreach (PatchTypeNode node2 in node5.PatchTypeNodes)
						{
							node2.Selected = false;
							node2.Focused = false;

							foreach (PatchNode node3 in node2.PatchNodes)
							{
								node3.Selected = false;
								node3.Focused = false;

								foreach (SubpatchNode node4 in node3.SubpatchNodes)
								{
									node4.Selected = false;
									node4.Focused = false;
								}
							}
						}
					}

					if (tree.SelectedItem != null)
					{
						ICustomTreeNode node3 = tree.SelectedItem as ICustomTreeNode;
						node3.Selected = true;
						node3.Focused = true;

						_newIdbTreeSelectedNodes.Clear();
						_newIdbTreeSelectedNodes.Add(node3);
					}
					//	20151101 End
				}
			}

			// This cleanup always runs: it clears the marker, releases capture, and resets
			// _canCopyFile so that further agent drags are cancelled.
			if (_prevTextBlock != null)
			{
				_prevTextBlock.TextDecorations = null;
			}

			tree.ReleaseMouseCapture();

			_canCopyFile = false;
			_dragDropEffects = System.Windows.DragDropEffects.None;
		}

		#endregion

		#region Utility
		/// <summary>
		/// Reads the live keyboard state at call time rather than the event's modifiers; either
		/// Ctrl key counts.
		/// </summary>
		private bool CtrlKeyIsPressed()
		{
			bool result = false;

			if (System.Windows.Input.Keyboard.IsKeyDown(Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(Key.RightCtrl))
			{
				result = true;
			}

			return result;
		}

		/// <summary>
		/// Same as the Ctrl check, for either Shift key.
		/// </summary>
		private bool ShiftKeyIsPressed()
		{
			bool result = false;

			if (System.Windows.Input.Keyboard.IsKeyDown(Key.LeftShift) || System.Windows.Input.Keyboard.IsKeyDown(Key.RightShift))
			{
				result = true;
			}

			return result;
		}

		#endregion
	}
}
