/*
 * Checks GeneralInput's admission decision through Gate, a BarixInput subclass that fills its
 * InputInfo directly and connects it to the test database. Each test calls Decide or FreeUntil
 * with a fresh plate and reads back either the refusal reason or the note that was written. The
 * capacity test changes MainThread's static parking size and company limits, and Dispose puts back
 * the values captured in the field initialisers. Write seeds earlier passes at this instance's
 * unique gate id so the paid-note rules have rows to find, and Note builds the expected note text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SPZCommons;
using SPZCommons.StructuresInfo;
using SPZServerSerivce;
using Xunit;

namespace SPZ.Tests
{
    // MainThread's statics that the rules read are replaced by every Init, so these run alone.
    [CollectionDefinition("MainThread statics", DisableParallelization = true)]
    public class MainThreadStaticsCollection
    {
    }

    // Job 11: GeneralInput.DecideAction's rules on an input set up as Barix sets one up (its InputInfo
    // and the connection), against the database.
    [Collection("MainThread statics")]
    public class DecisionTests : IDisposable
    {
        sealed class Gate : BarixInput
        {
            /// <summary>
            /// note picks the mode: true makes the input require a paid note and payment and drops
            /// the empty-place requirement, while false requires only an empty place, which is the
            /// mode the capacity test uses.
            /// </summary>
            public Gate(string id, ESPZInputType type, ESPZOutputRestriction restriction, bool note)
            {
                m_inp.m_id = id;
                m_inp.m_type = type;
                m_inp.m_outputRestriction = restriction;
                m_inp.m_bRequiredEmptyPlace = !note;
                m_inp.m_bRequiredNote = m_inp.m_bRequiredPayed = note;
                // Each Gate opens its own connection; SetConnection takes it by ref, so it has to
                // sit in a local first.
                IRPCService db = new RPCMiddleLayer(Db.Connect());
                SetConnection(ref db);
            }

            /// <summary>
            /// Returns the input's own country list rather than a copy, so conditions a test adds
            /// after construction are the ones DecideAction reads.
            /// </summary>
            public List<CountryCondition> Countries
            {
                get { return m_inp.CountryConditionsList; }
            }

            /// <summary>Null when the car may pass, else the reason why not.</summary>
            public ESPZNotAllowed? Decide(string plate, string company = "", string country = "")
            {
                var info = new PlateInfo { m_plate = plate, m_country_str = country };
                var driver = new DriverInfo { m_company = company };
                ESPZInList list = ESPZInList.eNotInList;
                WriteAction action = WriteAction.eNoWrite;
                // DecideAction returns true to let the car pass; on refusal the reason is read
                // from info.m_TypZakazu, so null here means allowed.
                return DecideAction(info, ref driver, ref list, ref action, DateTime.Now) ? (ESPZNotAllowed?)null : info.m_TypZakazu;
            }

            /// <summary>The free-until note the decision writes for a car from this country arriving at this time.</summary>
            public string FreeUntil(string country, DateTime now)
            {
                var driver = new DriverInfo();
                ESPZInList list = ESPZInList.eNotInList;
                WriteAction action = WriteAction.eNoWrite;
                // The pass-or-refuse result is ignored; only the note left in driver.m_note is
                // returned.
                DecideAction(new PlateInfo { m_plate = BarixLane.Plate(), m_country_str = country }, ref driver, ref list, ref action, now);
                return driver.m_note;
            }
        }

        readonly Connection m_db = Db.Connect();
        /// <summary>
        /// A fresh gate id per test instance, so passes stored by Write are seen only by this
        /// test's gates.
        /// </summary>
        readonly string m_gate = Db.Unique("G");
        /// <summary>
        /// Captured when the test class is constructed, before any test changes them, so Dispose
        /// can restore MainThread's statics.
        /// </summary>
        readonly int m_parkingSize = MainThread.m_parkingSize;
        readonly Dictionary<string, int> m_companies = MainThread.m_companies;

        [Fact]
        public void AFullParkingOrCompanyRefuses_ACompanyWithRoomHasItsPlace()
        {
            var gate = new Gate(m_gate, ESPZInputType.eInput, ESPZOutputRestriction.eNoRestriction, false);
            string company = Db.Unique("C");
            // A parking size of 0 must refuse any car with eWholeCapacity, yet a company with 5
            // places is still expected to pass.
            MainThread.m_parkingSize = 0;
            Assert.Equal(ESPZNotAllowed.eWholeCapacity, gate.Decide(BarixLane.Plate()));
            MainThread.m_companies = new Dictionary<string, int> { { company, 5 } };
            Assert.Null(gate.Decide(BarixLane.Plate(), company));

            // With the whole parking effectively unlimited, a company limit of 0 alone must refuse
            // with eCompanyCapacity.
            MainThread.m_parkingSize = int.MaxValue;
            MainThread.m_companies = new Dictionary<string, int> { { company, 0 } };
            Assert.Equal(ESPZNotAllowed.eCompanyCapacity, gate.Decide(BarixLane.Plate(), company));
        }

        [Fact]
        public void APaidNoteIsNeeded_TheWaitingCarsOnEntry_ThePassOnExit_ACountrysFreeHoursWriteOne()
        {
            // Notes are free-until times in Note's format; one a day ahead counts as paid, one a
            // day back as expired.
            string paid = Note(DateTime.Now.AddDays(1)), expired = Note(DateTime.Now.AddDays(-1));
            var entry = new Gate(m_gate, ESPZInputType.eInput, ESPZOutputRestriction.eNoRestriction, true);
            // Write(note, false) records a waiting car at this gate. The entry lets it in with a
            // future note or the plain text "ok", refuses an expired note, and refuses a plate
            // with no row at all.
            Assert.Null(entry.Decide(Write(paid, false)));
            Assert.Equal(ESPZNotAllowed.eNotPayedNote, entry.Decide(Write(expired, false)));
            Assert.Null(entry.Decide(Write("ok", false)));
            Assert.Equal(ESPZNotAllowed.eNotPayedNote, entry.Decide(BarixLane.Plate()));

            // The exit, restricted to cars inside, looks for the plate's inside row: a paid one
            // passes, an expired one is refused for its note, and an unknown plate is refused as
            // not inside.
            var exit = new Gate(m_gate, ESPZInputType.eOutput, ESPZOutputRestriction.eInsideOnly, true);
            Assert.Null(exit.Decide(Write(paid, true)));
            Assert.Equal(ESPZNotAllowed.eNotPayedNote, exit.Decide(Write(expired, true)));
            Assert.Equal(ESPZNotAllowed.eInsideOnlyNot, exit.Decide(BarixLane.Plate()));

            // A whole-day window for SVK with 30 free minutes lets an SVK car in with no note,
            // while a CZE car still needs one.
            entry.Countries.Add(new CountryCondition(new Country("SVK"), DateTime.Today, DateTime.Today.AddMinutes(1439), 30));
            Assert.Null(entry.Decide(BarixLane.Plate(), country: "SVK"));
            Assert.Equal(ESPZNotAllowed.eNotPayedNote, entry.Decide(BarixLane.Plate(), country: "CZE"));
        }

        [Fact]
        public void ACountryIsOneHashKey_WhateverItsAlternatives()
        {
            // A Country taken from a CountryCondition and one built directly from the same code
            // must be equal and hash alike, so the set keeps one.
            var countries = new HashSet<Country> { new CountryCondition(new Country("SVK")).Country, new Country("SVK") };
            Assert.Single(countries);
        }

        [Fact]
        public void AFreeWindowAcrossMidnight_FreeUntilItsEndPlusTheFreeTime_OrFromNowWhenItStartsWithinIt()
        {
            var entry = new Gate(m_gate, ESPZInputType.eInput, ESPZOutputRestriction.eNoRestriction, true);
            // A fixed day, so the expected notes do not depend on when the test runs.
            var day = new DateTime(2030, 1, 15);
            // Free from 22:00 to 06:00 and then 3 hours, for SVK and (ALL) every other country.
            foreach (string country in new[] { "SVK", "ALL" })
                entry.Countries.Add(new CountryCondition(new Country(country), day.AddHours(22), day.AddHours(6), 180));
            foreach (string country in new[] { "SVK", "CZE" })
            {
                // Arrival at 02:00 is inside the 22:00–06:00 window, so the car is free until the
                // window's end plus 180 minutes: 09:00. CZE has no condition of its own and takes
                // the ALL one.
                Assert.Equal(Note(day.AddHours(9)), entry.FreeUntil(country, day.AddHours(2)));
                // Arrival at 21:30 is before the window opens, and the expected note is 21:30 plus
                // the 180 minutes: 00:30 the next day (hour 24.5), not the window's end plus the
                // free time.
                Assert.Equal(Note(day.AddHours(24.5)), entry.FreeUntil(country, day.AddHours(21.5)));
            }
        }

        // As GeneralInput writes a free-until note.
        static string Note(DateTime until)
        {
            // Invariant culture, so the expected text matches whatever the machine's locale is.
            return until.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>A car at this gate with the note: let in (inside), or refused (waiting).</summary>
        string Write(string note, bool inside)
        {
            string plate = BarixLane.Plate();
            // Stores a pass for a fresh plate at this test's gate with the given note; the inside
            // flag marks the car as let in rather than waiting.
            m_db.WriteInput(DateTime.Now.Ticks, new PlateInfo { m_plate = plate }, "test", 0, "", "", note, m_gate, inside, 0);
            return plate;
        }

        public void Dispose()
        {
            // The statics are restored before ForgetGates runs, so an exception there cannot leave
            // them changed for the next test.
            MainThread.m_parkingSize = m_parkingSize;
            MainThread.m_companies = m_companies;
            Db.ForgetGates(m_gate);
        }
    }
}
