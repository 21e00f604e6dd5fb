using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CyleNia.Logging;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.AssistantV2;
using CyleNia.TIProGUI.AssistantV2.Holly;
using CyleNia.TIProGUI.AIAssistant;
using CyleNia.TIProGUI.ChartV2;
using CyleNia.TIProGUI.ChannelBarV2;
using CyleNia.TIProGUI.HollyV2;
using CyleNia.TIProGUI.IdeaSurfV2;
using CyleNia.TIProGUI.SymbolListEditorV2;
using CyleNia.TIProGUI.TopListV2;
using CyleNia.TIProGUI.WatchlistV2;

namespace CyleNia.TIProGUI.FirstRunV2 {
	/// <summary>
	/// The first-run flow: the welcome, the starter workspace it opens, and the Get started card afterwards.
	/// </summary>
	public static class FirstRunFlow {
		/// <summary>How long the first ask waits for Holly's greeting before it is asked anyway.</summary>
		public static readonly TimeSpan GreetingWait = TimeSpan.FromSeconds(20);
		/// <summary>How long the welcome waits for the assistant's sign-in before it asks for the user's name.</summary>
		public static readonly TimeSpan NameWait = TimeSpan.FromSeconds(3);
		/// <summary>How long the starter list may take before it is given up on.</summary>
		public static readonly TimeSpan StarterListWait = TimeSpan.FromSeconds(30);

		/// <summary>
		/// Whether the welcome is due at all: there has to be a live owner window, and the record, the sandbox and the
		/// feature switch decide the rest. False on any error.
		/// </summary>
		public static bool IsDue(FirstRunHost host, bool welcomeOn) {
			try {
				// The owner is checked first, so a null host never reaches DataDirectory.
				return host?.Owner is { IsDisposed: false } && FirstRunRecord.ShouldWelcome(FirstRunRecord.ExistsIn(host.DataDirectory), FirstRunSandbox.Active, welcomeOn);
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Shows the welcome when it is due and records the answer either way, so a person who says no is not asked again.
		/// False when it was not shown, or when it was skipped.
		/// </summary>
		public static bool Offer(FirstRunHost host, bool hasLayout, bool welcomeOn) {
			try {
				if (!IsDue(host, welcomeOn))
					return false;
				// Run records the answer whether or not the user gives one.
				return Run(host, hasLayout, again: false);
			} catch (Exception ex) {
				TILogger.Error("First run: " + ex.Message, ex);
				return false;
			}
		}

		/// <summary>
		/// Plays the welcome again, when someone asks for it from the Help menu. False when there is no live owner window.
		/// </summary>
		public static bool Rerun(FirstRunHost host) {
			try {
				if (host?.Owner is not { IsDisposed: false })
					return false;
				return Run(host, hasLayout: true, again: true);
			} catch (Exception ex) {
				TILogger.Error("First run, again: " + ex.Message, ex);
				return false;
			}
		}

		/// <param name="again">
		/// True when the welcome is played again; whether the user is a returning one is then read from the stored record.
		/// </param>
		static bool Run(FirstRunHost host, bool hasLayout, bool again) {
			// Only a replay reads the stored record; on a first run the layout flag decides
			// whether the user counts as returning.
			FirstRunRecord first = again ? FirstRunRecord.Load(host.DataDirectory) : null;
			bool returning = first != null ? first.Returning : hasLayout;
			// The record is written before anything is shown; when it cannot be, the first welcome is not shown, because it
			// could not be kept to once.
			if (!new FirstRunRecord { Answered = DateTime.Now, Returning = returning }.Save(host.DataDirectory) && !again) {
				TILogger.Error("First run: the record could not be written in \"" + host.DataDirectory + "\", so the welcome is not shown (it could not be kept to once)");
				return false;
			}
			// The plan is read again before the thanks and badge events are recorded, so they go
			// by the plan as it is now.
			FirstRunPlan.Current = FirstRunPlan.Detect();
			Record(again ? "FirstRun.Again" : "FirstRun.Welcome", host);
			Record(FirstRunPlan.ThanksShown(FirstRunPlan.Current), host);
			if (FirstRunPlanKind.Premium == FirstRunPlan.Current)
				// Only Premium holds the badge.
				Record("Journey.Badge.EliteCompany.Earned", host);
			FirstRunWelcomeWindow welcome = FirstRunWelcomeWindow.Ask(host.Owner, FirstName());
			TradingStyle? answered = welcome.Choice;
			FirstRunRecord record = new FirstRunRecord {
				Style = answered,
				Answered = DateTime.Now,
				TourSeen = welcome.TourSeen,
				Returning = returning,
			};
			// A tour seen all the way through ticks its own step.
			if (welcome.TourFinished)
				record.Done.Add(GetStartedStep.TakeTour);
			record.Save(host.DataDirectory);
			// When the tour is not finished, the event name ends in how many pages were seen, for
			// example "FirstRun.TourSeen3".
			Record(welcome.TourFinished ? "FirstRun.TourDone" : "FirstRun.TourSeen" + welcome.TourSeen, host);
			if (answered == null) {
				Record("FirstRun.Skip", host);
				return false;
			}
			Record("FirstRun." + answered.Value, host);
			// When the host has a coach, the coach takes the place of the starter workspace, and
			// the card is then wired to no chart and no assistant.
			if (host.StartCoach != null) {
				StartWithTheCoach(host, record);
				return true;
			}
			OpenWorkspace(host, answered.Value, record);
			return true;
		}

		/// <summary>
		/// Puts the Get started card on the screen at start when this user chose to see it there and it is not already up,
		/// wired to whichever starter windows are open.
		/// </summary>
		public static void ShowGetStarted(FirstRunHost host) {
			try {
				// Only one Get started card is shown at a time.
				if (GetStartedCard.Current != null || host?.Owner is not { } owner)
					return;
				FirstRunPlan.Current = FirstRunPlan.Detect();
				FirstRunRecord record = FirstRunRecord.Load(host.DataDirectory);
				if (record is not { ShowsGetStartedAtStart: true })
					return;
				// The first open window of each kind, however it came to be open.
				List<Form> open = Application.OpenForms.Cast<Form>().Where(static f => !f.IsDisposed).ToList();
				// The list step prefers a watchlist and falls back to a top list; the lookup is a
				// function so the step can find a list that opens later.
				Wire(host, record, () => (Form)open.OfType<WatchlistWindowV2>().FirstOrDefault() ?? open.OfType<TopListWindowV2>().FirstOrDefault(), open.OfType<ChartWindowV2>().FirstOrDefault(), open.OfType<AssistantWindowV2>().FirstOrDefault(), null);
			} catch (Exception ex) {
				TILogger.Error("First run, Get started: " + ex.Message, ex);
			}
		}

		/// <summary>
		/// Shows the Get started card beside the coach, then starts the coach.
		/// </summary>
		static void StartWithTheCoach(FirstRunHost host, FirstRunRecord record) {
			try {
				Wire(host, record, () => (Form)Application.OpenForms.Cast<Form>().Where(static f => !f.IsDisposed).OfType<TopListWindowV2>().FirstOrDefault(), null, null, null, true);
			} catch (Exception ex) {
				TILogger.Error("First run, the coach's Get started card: " + ex.Message, ex);
			}
			// The coach is started even when the card could not be shown.
			StartTheCoach(host);
		}

		/// <summary>Starts the coach, where the host has one.</summary>
		static void StartTheCoach(FirstRunHost host) {
			try {
				host?.StartCoach?.Invoke();
			} catch (Exception ex) {
				TILogger.Error("First run: the coach could not start: " + ex.Message, ex);
			}
		}

		/// <summary>
		/// Opens the starter workspace for the chosen style: a list, a chart and, for a signed-in user whose plan has it, the
		/// assistant with its first ask.
		/// </summary>
		static void OpenWorkspace(FirstRunHost host, TradingStyle style, FirstRunRecord record) {
			Screen screen = Screen.FromControl(host.Owner);
			IDictionary<StarterWorkspace.Slot, Rectangle> slots = StarterWorkspace.Arrange(screen.WorkingArea, host.Owner.Bounds);
			Form list = null;
			if (StarterWorkspace.UseStarterWatchlist) {
				// The starter list opens later through the callback, so list stays null until then
				// and the card reads it through the lambda.
				OpenStarterList(host, slots[StarterWorkspace.Slot.TopList], w => list = w);
			} else {
				TopListWindowV2 topList = new TopListV2.TopListWindowV2(host.Connection, StarterWorkspace.TopListConfig(style));
				Place(topList, slots[StarterWorkspace.Slot.TopList]);
				list = topList;
			}
			// StarterSymbols must not be empty, because element 0 is read here.
			ChartWindowV2 chart = new ChartV2.ChartWindowV2(host.Connection, StarterWorkspace.StarterSymbols[0]);
			Place(chart, slots[StarterWorkspace.Slot.Chart]);
			// The assistant needs a signed-in user, so a guest gets only the list and the chart.
			AssistantWindowV2 holly = null;
			if (GuiEnvironment.UserId > 0 && FirstRunPlan.HasAssistant(FirstRunPlan.Current)) {
				holly = FirstRunPlan.ShowsHolly(FirstRunPlan.Current)
					? new AssistantWindowV2(host.Connection, null, null)
					: new AssistantWindowV2(host.Connection, null, AssistantFace.Basic);
				// The compact welcome applies only to Holly's chat face.
				if (holly.Face is HollyChatView hollyChat)
					hollyChat.CompactWelcome = true;
				Place(holly, slots[StarterWorkspace.Slot.Assistant]);
				// The alerts slot callback does nothing here; the call is made only to place the
				// windows.
				KeepBuiltWindowsInPlace(holly, host.Owner, slots[StarterWorkspace.Slot.Alerts], () => { });
				AskFirstWindow(holly, StarterWorkspace.FirstAsk(style));
			}
			Wire(host, record, () => list, chart, holly, StarterWorkspace.FirstAsk(style));
		}

		/// <summary>
		/// Makes sure the starter list exists and opens it as a watchlist on the owner's thread.
		/// </summary>
		private static void OpenStarterList(FirstRunHost host, Rectangle place, Action<Form> opened) {
			try {
				SymbolListsCacheManager cache = GuiEnvironment.GetSymbolListsCacheManager(host.Connection);
				CacheSymbolListServer server = new CacheSymbolListServer(cache);
				if (!cache.Ready)
					cache.RefreshFromServer();
				StarterList.Ensure(
					server,
					id => OnMain(host, () => {
						// The server is let go on both the success path and the failure path, on
						// the owner's thread.
						server.Dispose();
						WatchlistWindowV2 watchlist = new WatchlistWindowV2(host.Connection, id, null, StarterWorkspace.StarterSymbols);
						Place(watchlist, place);
						opened?.Invoke(watchlist);
					}),
					() => OnMain(host, () => {
						server.Dispose();
						TILogger.Error("First run: the starter list could not be made (the account's symbol lists did not come)");
					}),
					StarterListWait
				);
			} catch (Exception ex) {
				TILogger.Error("First run, starter list: " + ex.Message, ex);
			}
		}

		/// <summary>
		/// Runs an action on the owner's thread, since the starter list's answer can come off a worker thread. Does nothing
		/// when the owner is gone.
		/// </summary>
		static void OnMain(FirstRunHost host, Action act) {
			Form owner = host?.Owner;
			if (owner is null || owner.IsDisposed)
				return;
			try {
				// BeginInvoke queues the action without waiting, so the caller's worker thread is
				// never blocked on the UI.
				owner.BeginInvoke((MethodInvoker)(() => act()));
			} catch (Exception ex) { ex.ToString(); /* The owner can still go the moment after the check, in which case no window is owed to it. */ }
		}

		/// <summary>
		/// Asks the assistant's first question once, after Holly's greeting is done or after <see cref="GreetingWait"/> at
		/// the latest; right away when the window is not Holly's chat.
		/// </summary>
		static void AskFirstWindow(AssistantWindowV2 holly, string ask) {
			// Both the greeting and the timer can fire; the asked flag lets only the first of them
			// ask.
			bool asked = false;
			Action go = () => {
				if (asked || holly.IsDisposed)
					return;
				asked = true;
				holly.Controller.BuildAsync(ask);
			};
			if (holly.Face is not HollyChatView) {
				go();
				return;
			}
			// This handler is never removed, so asked is what stops a second greeting from asking
			// again.
			holly.Controller.BusyChanged += () => {
				// The greeting counts as done once the controller is idle and has at least one
				// message.
				if (!holly.Controller.IsBusy && holly.Controller.Messages.Count > 0)
					go();
			};
			// The WinForms timer ticks on the UI thread, and it stops and frees itself on its
			// first tick.
			Timer fallback = new Timer { Interval = (int)GreetingWait.TotalMilliseconds };
			fallback.Tick += (s, e) => {
				fallback.Stop();
				fallback.Dispose();
				go();
			};
			fallback.Start();
		}

		/// <summary>
		/// When the assistant finds a setup, the first new list or alert window it opened is put in the alerts slot, and any
		/// later ones are kept on the screen.
		/// </summary>
		static void KeepBuiltWindowsInPlace(AssistantWindowV2 holly, Form owner, Rectangle alertsPlace, Action placed) {
			// Windows already open before any setup is found are put in this set, so they are
			// never moved.
			HashSet<Form> known = new HashSet<Form>(Application.OpenForms.Cast<Form>());
			bool first = true;
			holly.Controller.SetupFound += (_, _) => {
				// A null or disposed owner gives a result other than false here, and both cases
				// return early.
				if (owner?.IsDisposed != false)
					return;
				owner.BeginInvoke((MethodInvoker)(() => {
					try {
						Rectangle screenArea = Screen.FromControl(owner).WorkingArea;
						foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) {
							// Add fails for a window already seen, so each window is looked at
							// only on the first setup that finds it.
							if (!known.Add(f) || f.IsDisposed || !f.TopLevel)
								continue;
							if (f is TopListWindowV2 or AlertWindowV2) {
								if (first) {
									first = false;
									f.Bounds = alertsPlace;
									placed?.Invoke();
								}
								else
									f.Bounds = FirstRunPlacement.KeepOn(f.Bounds, screenArea);
							}
						}
					} catch (Exception e) { e.ToString(); /* The window went the moment after the check. */ }
				}));
			};
		}

		/// <summary>
		/// Shows the Get started card and ticks its steps as the user does them.
		/// </summary>
		/// <param name="chart">Null when there is no starter chart to watch.</param>
		/// <param name="holly">Null when there is no assistant window.</param>
		/// <param name="ourAsk">The first ask, which does not count as a question the user asked.</param>
		/// <param name="besideTheCoach">True when the card is shown beside the coach.</param>
		static void Wire(FirstRunHost host, FirstRunRecord record, Func<Form> list, ChartWindowV2 chart, AssistantWindowV2 holly, string ourAsk, bool besideTheCoach = false) {
			GetStartedCard card = null;
			Dictionary<GetStartedStep, Action> how = new Dictionary<GetStartedStep, Action> {
				[GetStartedStep.TakeTour] = () => {
					if (host.StartCoach != null) {
						StartTheCoach(host);
						return;
					}
					// The tour resumes at the page it reached and is ticked only when every page
					// has been seen.
					record.TourSeen = FirstRunWelcomeWindow.ResumeTour(host.Owner, record.TourSeen);
					record.Save(host.DataDirectory);
					if (record.TourSeen >= FirstRunTour.Pages.Count)
						card?.MarkDone(GetStartedStep.TakeTour);
				},
				[GetStartedStep.ChartAStock] = () => {
					Form l = list?.Invoke();
					if (l != null && !l.IsDisposed)
						l.Activate();
				},
				[GetStartedStep.AskAssistant] = () => {
					if (holly is { IsDisposed: false }) {
						holly.Activate();
						holly.Face.FocusInput();
						return;
					}
					host.OpenAssistant?.Invoke();
				},
				[GetStartedStep.WatchHolly] = () => OpenHolly(host),
				[GetStartedStep.FirstSimTrade] = () => OpenFirstTrade(host, chart),
				[GetStartedStep.IdeaSurfing] = () => OpenIdeaSurfing(host, IdeaSurfer.Instance, () => card?.MarkDone(GetStartedStep.IdeaSurfing)),
				[GetStartedStep.Channels] = () => OpenChannelBar(host),
			};
			card = GetStartedCard.ShowFor(host.Owner, record, host.DataDirectory, how, besideTheCoach);
			// No card means there is nothing to close the steps either.
			if (card is null) {
				EndOfSteps(host);
				return;
			}
			card.Dismissed += (_, _) => EndOfSteps(host);
			// Changing the chart's symbol ticks the chart step.
			if (chart != null) {
				// The first symbol is read once; only a change away from it, ignoring case, ticks
				// the step.
				string first = chart.CurrentSymbol();
				chart.TextChanged += (_, _) => {
					if (!chart.IsDisposed && !string.Equals(chart.CurrentSymbol(), first, StringComparison.OrdinalIgnoreCase))
						card.MarkDone(GetStartedStep.ChartAStock);
				};
			}
			// These taps are on static events, so each of them must be removed when the card
			// closes, or it keeps the card alive.
			Action stopFollowing = FollowQuestions(() => card.MarkDone(GetStartedStep.AskAssistant), ourAsk);
			card.Closed += (_, _) => stopFollowing();
			Action stopWatchingHolly = FollowHollyWindow(() => card.MarkDone(GetStartedStep.WatchHolly));
			card.Closed += (_, _) => {
				stopWatchingHolly();
				// Closing the card ends the guidance too.
				HollyGuide.Current?.Stop();
			};
			card.Closed += (_, _) => TicketGuide.Current?.Stop();
			Action stopWatchingIdeaSurfing = FollowIdeaSurfing(IdeaSurfer.Instance, () => card.MarkDone(GetStartedStep.IdeaSurfing));
			Action stopWatchingChannels = FollowChannels(() => card.MarkDone(GetStartedStep.Channels));
			card.Closed += (_, _) => {
				stopWatchingIdeaSurfing();
				stopWatchingChannels();
			};
		}

		/// <summary>Tells the host the Get started steps are over.</summary>
		static void EndOfSteps(FirstRunHost host) {
			try {
				host?.StepsEnded?.Invoke();
			} catch (Exception ex) {
				TILogger.Error("First run, the end: " + ex.Message, ex);
			}
		}

		/// <summary>
		/// Opens Holly AI Signals: the host's own way of showing her first, and the plain opening when that does not.
		/// </summary>
		public static void OpenHolly(FirstRunHost host) {
			if (host is null)
				return;
			// Starting the Holly way stops the ticket guide, so only one guide runs at a time.
			TicketGuide.Current?.Stop();
			try {
				if (host.ShowTheWayToHolly is not null && host.ShowTheWayToHolly())
					return;
			} catch (Exception ex) { ex.ToString(); /* Falls back to the plain opening below. */ }
			try {
				host.OpenHollySignals?.Invoke();
			} catch (Exception ex) {
				TILogger.Error("First run: Holly AI Signals could not be opened: " + ex.Message, ex);
			}
		}

		/// <summary>
		/// Opens Brokerage Plus and starts the guide that points at the order ticket.
		/// </summary>
		public static void OpenFirstTrade(FirstRunHost host, ChartWindowV2 chart) {
			try {
				GuiEnvironment.ShowBrokeragePlusV2?.Invoke();
			} catch (Exception ex) {
				TILogger.Error("First run: Brokerage Plus could not be opened: " + ex.Message, ex);
			}
			// Only one guide runs at a time.
			try {
				// HollyGuide is stopped before TicketGuide begins, for the same reason.
				HollyGuide.Current?.Stop();
				TicketGuide.Begin(new TicketGuideScene(host?.Owner, chart));
			} catch (Exception ex) {
				TILogger.Error("First run: the way to the order ticket could not be shown: " + ex.Message, ex);
			}
		}

		/// <summary>
		/// Ticks when the Holly trades window opens. Returns the action that stops following.
		/// </summary>
		public static Action FollowHollyWindow(Action ticked) {
			Action opened = () => {
				if (ticked != null)
					ticked();
			};
			AiTradesWindowV2.Opened += opened;
			return () => AiTradesWindowV2.Opened -= opened;
		}

		/// <summary>
		/// Opens Idea Surfing through the host, and ticks right away when the surfer is already on.
		/// </summary>
		public static void OpenIdeaSurfing(FirstRunHost host, IdeaSurfer surfer, Action ticked) {
			try {
				host?.OpenIdeaSurfing?.Invoke();
			} catch (Exception ex) {
				TILogger.Error("First run: Idea Surfing could not be opened: " + ex.Message, ex);
			}
			try {
				// The surfer may already be on, and then no off-to-on change will come to tick the
				// step.
				if (surfer is { IsOn: true } && ticked is not null)
					ticked();
			} catch (Exception ex) { ex.ToString(); /* The Changed tap gets the rest if this pass's read was early. */ }
		}

		/// <summary>
		/// Ticks when the surfer is switched on. Returns the action that stops following.
		/// </summary>
		public static Action FollowIdeaSurfing(IdeaSurfer surfer, Action ticked) {
			if (surfer is null)
				return () => { };
			// The state is taken when following starts, so a surfer that is already on does not
			// tick again until it has been turned off and on.
			bool wasOn = surfer.IsOn;
			Action changed = () => {
				bool now = surfer.IsOn;
				// Only the change from off to on counts.
				bool asked = now && !wasOn;
				wasOn = now;
				if (!asked)
					return;
				try {
					ticked?.Invoke();
				} catch (Exception ex) {
					TILogger.Error("First run, Idea Surfing: " + ex.Message, ex);
				}
			};
			surfer.Changed += changed;
			return () => surfer.Changed -= changed;
		}

		/// <summary>
		/// Opens the channel bar through the host; does nothing where there is no host.
		/// </summary>
		public static void OpenChannelBar(FirstRunHost host) {
			try {
				host?.OpenChannelBar?.Invoke();
			} catch (Exception ex) {
				TILogger.Error("First run: the channel bar could not be opened: " + ex.Message, ex);
			}
		}

		/// <summary>
		/// Ticks when a channel is picked. Returns the action that stops following.
		/// </summary>
		public static Action FollowChannels(Action ticked) {
			Action picked = () => {
				if (ticked != null)
					ticked();
			};
			ChannelLauncher.ChannelPicked += picked;
			return () => ChannelLauncher.ChannelPicked -= picked;
		}

		/// <summary>
		/// Whether a message is the first ask, compared after trimming against its text or its question.
		/// </summary>
		public static bool IsTheFirstAsk(AssistantMessage message, string firstAsk) {
			if (message is null || string.IsNullOrWhiteSpace(firstAsk))
				return false;
			string first = firstAsk.Trim();
			// Both sides are trimmed and compared case by case, so an ask that differs only in
			// spaces at either end still matches.
			return string.Equals((message.Text ?? "").Trim(), first, StringComparison.Ordinal)
				|| string.Equals((message.Question ?? "").Trim(), first, StringComparison.Ordinal);
		}

		/// <summary>
		/// Ticks when the user asks the assistant a question of their own, in any assistant window; the first ask does not
		/// count. Returns the action that stops following.
		/// </summary>
		public static Action FollowQuestions(Action ticked, string firstAsk) {
			Action<AssistantMessage> follow = (message) => {
				// Only user messages count, and the app's own first ask is left out, so the step
				// ticks only on a question the user typed.
				if (message is not null && message.Role == AssistantRole.User && !IsTheFirstAsk(message, firstAsk))
					ticked?.Invoke();
			};
			AssistantWindowV2.QuestionAsked += follow;
			return () => AssistantWindowV2.QuestionAsked -= follow;
		}

		static void Place(Form window, Rectangle bounds) {
			// Manual start position is needed, or WinForms would ignore the bounds when the window
			// is shown.
			window.StartPosition = FormStartPosition.Manual;
			window.Bounds = bounds;
			window.Show();
		}

		static string FirstName() {
			try {
				// Waits a short while for the assistant's sign-in, which is where the name comes from.
				if (!TIUserSession.TokenNewIsValid())
					global::System.Threading.Tasks.Task.Run(() => AIAssistantAuth.EnsureToken()).Wait(NameWait);
				return AssistantUserName.ForUser().NameFor(TIUserSession.TokenNew);
			} catch (Exception ex) {
				ex.ToString();
				return null;
			}
		}

		static void Record(string useCase, FirstRunHost host) {
			try {
				// Recording a use case is best effort and never stops the flow.
				GuiEnvironment.RecordUseCase(useCase, host.Connection?.SendManager);
			} catch (Exception ex) {
				ex.ToString();
			}
		}
	}
}
