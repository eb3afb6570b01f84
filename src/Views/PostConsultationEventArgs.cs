using System;
using QuadeLia.Models;

namespace QuadeLia.Views
{
    /// <summary>
    /// The confirmed booking details that the booking form hands to the post-booking view.
    /// </summary>
    public class PostConsultationEventArgs : EventArgs
    {
        public ContactInfo ContactInfo { get; }
        public StudyInfo StudyInfo { get; }
        public ProgramInfo ProgramInfo { get; }

        public PostConsultationEventArgs(ContactInfo contactInfo, StudyInfo studyInfo, ProgramInfo programInfo)
        {
            ContactInfo = contactInfo;
            StudyInfo = studyInfo;
            ProgramInfo = programInfo;
        }
    }
}
