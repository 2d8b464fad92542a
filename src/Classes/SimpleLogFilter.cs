/*
 * Builds a serializable log filter from one message-text filter and two filter sets, one for
 * application logging and one for infrastructure logging. The constructor combines each set with
 * the shared message filter into an AND tree and assigns the two results to the filter properties.
 * The getters hand out the same component objects the trees were built from. FiltersSet picks its
 * filter types and category masks by logging family and by whether it serves a highlight filter.
 */
using System;
using Rendario.Infra.LogReader;


namespace Rendario.Infra.LogViewer.Classes
{
  [Serializable]
  public class SimpleLogFilter : LogFilter
  {
    public SimpleLogFilter()
    {
      // The same instance goes into both trees, so one message text applies to application and
      // infrastructure messages alike.
      msgFilter = new MessageTextFilter(string.Empty, false, false, Rendario.Infra.LogReader.FilterType.NoneFilter);
      // Neither set is built for highlighting, so each receives its family's all-categories mask
      // as inColorCategories.
      loggingFilters = new FiltersSet(false, false);
      infraFilters = new FiltersSet(true, false);

      ApplicationMsgFilter = CreateFilterExpression( msgFilter, loggingFilters );
      InfrastructureMsgFilter = CreateFilterExpression(msgFilter, infraFilters);
    }

    public FiltersSet InfraFilters
    {
      get { return infraFilters; }
    }

    public FiltersSet LoggingFilters
    {
      get { return loggingFilters; }
    }

    public MessageTextFilter MessageFilter
    {
      get { return msgFilter; }
    }


    public OriginatorFilter LoggingOriginatorFilter
    {
      get { return loggingFilters.OriginatorFilter; }
    }

    public OriginatorFilter InfraOriginatorFilter
    {
      get { return infraFilters.OriginatorFilter; }
    }

    public SeverityCategoryFilter LoggingSeverityCategoryFilter
    {
      get { return loggingFilters.SeverityCategoryFilter; }
    }

    public SeverityCategoryFilter InfraSeverityCategoryFilter
    {
      get { return infraFilters.SeverityCategoryFilter; }
    }

    public ProcessThreadFilter LoggingProcessThreadFilter
    {
      get { return loggingFilters.PidTidFilter; }
    }

    public ProcessThreadFilter InfraProcessThreadFilter
    {
      get { return infraFilters.PidTidFilter; }
    }


    /// <summary>
    /// Produces ((severity AND originator) AND (message AND process/thread)), so a message must
    /// satisfy all four parts.
    /// </summary>
    private FilterExpression CreateFilterExpression( MessageTextFilter msgFlt, FiltersSet fs )
    {
      return CombineExpressions(CombineExpressions(fs.SeverityCategoryFilter, fs.OriginatorFilter),
                                CombineExpressions(msgFlt, fs.PidTidFilter));
    }

    private FilterExpression CombineExpressions( FilterExpression lhs, FilterExpression rhs )
    {
      return new BinaryExpression( lhs, BinaryOperator.And, rhs, Rendario.Infra.LogReader.FilterType.NoneFilter );
    }

    private MessageTextFilter msgFilter;
    private FiltersSet loggingFilters;
    private FiltersSet infraFilters;
  }



  [Serializable]
  public class FiltersSet
  {
    /// <summary>
    /// infraLogging selects the infrastructure or the logging severity IDs and masks.
    /// forHighLightFilter selects NoneFilter instead of ArrowFilter for the originator and
    /// process/thread filters and sets inColorCategories to 0.
    /// </summary>
    public FiltersSet(bool infraLogging, bool forHighLightFilter)
    {
      isInfraLogging = infraLogging;

      originatorFilter = new OriginatorFilter(forHighLightFilter ? FilterType.NoneFilter : FilterType.ArrowFilter);
      pidTidFilter = new ProcessThreadFilter(forHighLightFilter ? FilterType.NoneFilter : FilterType.ArrowFilter);

      // Example: (true, false) yields InfraAllCategoriesMask here, and (false, true) yields 0.
      uint inColorCategories = forHighLightFilter ? 0 : 
        (infraLogging ? LogReaderDataProvider.InfraAllCategoriesMask : LogReaderDataProvider.LoggingAllCategoriesMask);
      severityCategoryFilter = infraLogging ? 
        new SeverityCategoryFilter(LogReaderDataProvider.InfraSeverityIDs, 
                                   LogReaderDataProvider.InfraAllCategoriesMask,
                                   inColorCategories, 
                                   FilterType.NoneFilter) : 
          new SeverityCategoryFilter(LogReaderDataProvider.LoggingSeverityIDs, 
                                     LogReaderDataProvider.LoggingAllCategoriesMask,
                                     inColorCategories, 
                                     FilterType.NoneFilter);
    }

    public OriginatorFilter OriginatorFilter
    {
      get { return originatorFilter; }
    }

    public SeverityCategoryFilter SeverityCategoryFilter
    {
      get { return severityCategoryFilter; }
    }

    public ProcessThreadFilter PidTidFilter
    {
      get { return pidTidFilter; }
    }

    public bool IsInfraLogging
    {
      get { return isInfraLogging; }
    }

    /// <summary>
    /// Built fresh on each read from the current severity filter, using the factory that matches
    /// the family chosen in the constructor.
    /// </summary>
    public CategoryMasks CategoryMasks
    {
      get
      {
        return isInfraLogging ? 
          CategoryMasks.InfraCategoryMasks( severityCategoryFilter ) : 
          CategoryMasks.LoggingCategoryMasks( severityCategoryFilter );
      }
    }

    private OriginatorFilter originatorFilter;
    private SeverityCategoryFilter severityCategoryFilter;
    private ProcessThreadFilter pidTidFilter;
    private bool isInfraLogging;
  }
}
