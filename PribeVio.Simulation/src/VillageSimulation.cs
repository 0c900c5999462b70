using System;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Systems;

namespace PribeVio.Simulation
{
	public sealed class VillageSimulation
	{
		public VillageSimulation(Village village)
		{
			Village = village;
			// Les animaux voient les constructions déjà posées avant leur première marche.
			AnimalSystem.Prepare(village);
		}

		public Village Village { get; }

		/// <summary>Une minute de jeu, dans l'ordre entrées, décisions, actions et temps.</summary>
		public void Tick()
		{
			Village village = Village;
			GameClock clock = village.Clock;
			// The recorder hears of the new day before the daily systems run, and the production
			// hour starts before them too.
			if (clock.IsStartOfDay)
			{
				village.Actions.Recorder?.DayStarted();
			}
			if (clock.IsStartOfHour)
			{
				village.Production.StartHour();
			}
			if (clock.IsStartOfDay)
			{
				DailySystem.Run(village);
			}
			// Entrées: les animaux intelligents décident avant les Evtador.
			AnimalSystem.Tick(village);
			// Les métiers ne sont réévalués qu'aux changements, jamais le fil de chaque minute:
			// un Mimo affecté attend sa mine ou son champ sans ballotter entre deux bâtiments,
			// et les outils du matin rejoignent le soir ceux qui étaient déjà affectés.
			if (village.AssignmentsDirty || clock.IsStartOfHour)
			{
				AssignmentSystem.Run(village);
			}
			// Les rites précèdent besoins, travail et marche: un Mimo qui meurt le jour de
			// son deuil ne rate donc pas le sien par cet ordre-là. Le travail suspendu pour
			// un enterrement repasse aux besoins du temps qu'il dure.
			FestivalSystem.Tick(village);
			MourningSystem.Tick(village);
			NeedsSystem.Tick(village);
			WorkSystem.Tick(village);
			ProcessSystem.Tick(village);
			ConstructionSystem.Tick(village);
			TradeCarrySystem.Tick(village);
			CampfireSystem.Tick(village);
			// Un Mimo atteint son but au tour où il achève le dernier pas qui y mène.
			MovementSystem.Tick(village);
			ArtSystem.Tick(village);
			village.TickResearch();
			SocialSystem.Tick(village);
			HappinessSystem.Tick(village);
			village.UpdateTrades();
			village.RemoveEmptyStarterCrates();
			village.Tutorial.Update();
			if (clock.IsStartOfHour)
			{
				// Une décision du tuteur à la fois: entre deux heures c'est
				// le tir de la minute qui choisit l'étape à faire.
				village.Tutorial.Help();
			}

			// The clock advances last, so every system in this tick sees the same tick, day and
			// hour.
			clock.Advance();
		}

		public void RunTicks(long count)
		{
			for (long i = 0; i < count; i++)
			{
				Tick();
			}
		}

		public void RunDays(int days)
		{
			// A day is 1440 ticks, one per minute; 1440L keeps the product in 64 bits.
			RunTicks(days * 1440L);
		}

		/// <summary>
		/// Rattrape le temps réel écoulé, dans les limites de la sauvegarde.
		/// </summary>
		public long CatchUp(long elapsedTicks)
		{
			long maxTicks = Village.Settings.MaxOfflineDays * 1440L;
			// Negative elapsed time runs no ticks, and anything over MaxOfflineDays is cut off.
			// The return value is the number of ticks actually run.
			long ticks = Math.Clamp(elapsedTicks, 0L, maxTicks);
			RunTicks(ticks);
			return ticks;
		}
	}
}
