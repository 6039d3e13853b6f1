namespace EvteTo
{
   class Copyright
   {
      public const string END_DATE = "2010";
   }
}
