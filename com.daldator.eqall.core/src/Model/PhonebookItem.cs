/*
 * One Item entry of the phone book XML; the serializer maps each child element to the property of
 * the same name.
 */
namespace com.daldator.eqall.core.Model
{
    public class PhonebookItem
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string OfficeNumber { get; set; }
        public string MobileNumber { get; set; }
        public string OtherNumber { get; set; }
    }
}
