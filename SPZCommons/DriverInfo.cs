/*
 * Protobuf-serializable driver record, with a copy helper and a check of whether a given moment
 * falls inside the record's optional date range and daily time window. CheckTime parses the string
 * fields on every call, and an empty string means there is no limit on that side.
 */
using System;
using System.Linq;
using ProtoBuf;

namespace SPZCommons
{
    /// <summary>
    /// The ProtoMember numbers identify each field on the wire; changing or reusing a number breaks
    /// reading data written with the old mapping.
    /// </summary>
    [ProtoContract]
    public class DriverInfo
    {

        [ProtoMember(1)]
        public string m_name;
        [ProtoMember(2)]
        public string m_company;
        [ProtoMember(3)]
        public string m_plate;
        [ProtoMember(4)]
        public string m_from;
        [ProtoMember(5)]
        public string m_to;
        [ProtoMember(6)]
        public string m_note;
        [ProtoMember(7)]
        public bool m_priority;
        [ProtoMember(8)]
        public string m_fromTime;
        [ProtoMember(9)]
        public string m_toTime;
        [ProtoMember(10)]
        public int m_onePass;
        [ProtoMember(11)]
        public int m_cardNumber;
        [ProtoMember(12)]
        public int m_id;
        [ProtoMember(13)]
        public bool m_invisible;


        public DriverInfo()
        {
            m_name = "";
            m_company = "";
            m_plate = "";
            m_note = "";
            m_from = "";
            m_to = "";
            m_fromTime = "";
            m_toTime = "";
            m_onePass = 0;
            m_cardNumber = 0;
            m_priority = false;
            m_id = -123;
            m_invisible = false;
        }

        /// <summary>
        /// Copies every field except m_id, so the target keeps its own id. A null target throws
        /// inside the try and is only logged.
        /// </summary>
        public void CopyTo(DriverInfo toRef)
        {
            try
            {
                toRef.m_name = m_name;
                toRef.m_company = m_company;
                toRef.m_plate = m_plate;
                toRef.m_note = m_note;
                toRef.m_from = m_from;
                toRef.m_to = m_to;
                toRef.m_fromTime = m_fromTime;
                toRef.m_toTime = m_toTime;
                toRef.m_onePass = m_onePass;
                toRef.m_cardNumber = m_cardNumber;
                toRef.m_priority = m_priority;
                toRef.m_invisible = m_invisible;
            }
            catch (Exception e)
            {
                Console.WriteLine(GetType().FullName + " EX>>>  " + e.ToString());
            }
        }

        public bool CheckTime(DateTime now)
        {
            try
            {
                // Dates compare by day only and both bounds are inclusive: with m_from and m_to on
                // the same day, any time on that day passes this part.
                if (m_from != "")
                {
                    DateTime from = DateTime.Parse(m_from);
                    if (from.Date > now.Date)
                        return false;
                }

                if (m_to != "")
                {
                    DateTime to = DateTime.Parse(m_to);
                    if (to.Date < now.Date)
                        return false;
                }

                // The time window holds on every day of the date range.
                if (m_fromTime != "")
                {
                    // Time bounds are also inclusive. Example: fromTime "08:00" and toTime "17:00"
                    // accept 08:00 and 17:00 but reject 17:30. A start later than the end rejects
                    // every time of day.
                    TimeSpan from = TimeSpan.Parse(m_fromTime);
                    if (from > now.TimeOfDay)
                        return false;
                }

                if (m_toTime != "")
                {
                    TimeSpan to = TimeSpan.Parse(m_toTime);
                    if (to < now.TimeOfDay)
                        return false;
                }

                return true;
            }
            catch
            {
                // Text that DateTime.Parse or TimeSpan.Parse cannot read, or a null field, makes
                // the check return false.
                return false;
            }
        }
    }
}
