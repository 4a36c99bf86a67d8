/*
 * Keeps two ordered lookup lists, question types and question origins, each behind its own
 * repository. Every read loads the whole table, then filters and sorts it in memory by SortOrder
 * with Id as the tie-breaker. Every edit loads one row by Id, throws InvalidOperationException
 * when it is absent, saves the change and logs it. New rows go after the current highest
 * SortOrder. Moving a row swaps its SortOrder with its neighbour's through one generic helper that
 * serves both lists via ISortableEntity.
 */
using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Data.Repositories;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.Services.Implementations
{
    /// <summary>
    /// 题目类型与题目来源的字典服务实现
    /// </summary>
    public class QuestionParameterService : IQuestionParameterService
    {
        /// <summary>
        /// Question types carry a spacing value in addition to the name, order and enabled flag
        /// that origins also have.
        /// </summary>
        private readonly IRepository<TestQuestionType> _typeRepository;
        private readonly IRepository<TestQuestionOrgin> _originRepository;
        private readonly ILogger<QuestionParameterService> _logger;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="typeRepository">题目类型仓储</param>
        /// <param name="originRepository">题目来源仓储</param>
        /// <param name="logger">日志记录器</param>
        public QuestionParameterService(
            IRepository<TestQuestionType> typeRepository,
            IRepository<TestQuestionOrgin> originRepository,
            ILogger<QuestionParameterService> logger)
        {
            _typeRepository = typeRepository;
            _originRepository = originRepository;
            _logger = logger;
        }

        /// <summary>
        /// 获取全部题目类型（按 SortOrder 升序）
        /// </summary>
        public async Task<List<QuestionParameterItemDto>> GetTypesAsync()
        {
            var list = await _typeRepository.GetListAsync();
            // ThenBy(Id) gives rows with equal SortOrder a fixed order, and MoveAsync sorts the
            // same way. Without it, an index shown from this list might not be the one MoveAsync
            // swaps.
            return list.OrderBy(t => t.SortOrder).ThenBy(t => t.Id).Select(ToDto).ToList();
        }

        /// <summary>
        /// 获取已启用的题目类型
        /// </summary>
        public async Task<List<QuestionParameterItemDto>> GetEnabledTypesAsync()
        {
            var list = await _typeRepository.GetListAsync();
            // Same order as GetTypesAsync with disabled rows dropped, so a row keeps its place
            // relative to the others when it is toggled.
            return list.Where(t => t.IsEnabled).OrderBy(t => t.SortOrder).ThenBy(t => t.Id).Select(ToDto).ToList();
        }

        /// <summary>
        /// 设置题目类型的启用状态
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="isEnabled">是否启用</param>
        public async Task SetTypeEnabledAsync(long id, bool isEnabled)
        {
            // The null-coalescing throw turns an unknown Id into an InvalidOperationException
            // before any field is touched, so nothing is saved.
            var entity = await _typeRepository.GetByIdAsync(id) ?? throw new InvalidOperationException("题目类型不存在");
            entity.IsEnabled = isEnabled;
            await _typeRepository.UpdateAsync(entity);
            _logger.LogInformation("设置题目类型启用状态：Id={Id}, IsEnabled={IsEnabled}", id, isEnabled);
        }

        /// <summary>
        /// 新增题目类型，排在末尾
        /// </summary>
        /// <param name="name">类型名称</param>
        /// <param name="spacingLines">题目间距行数（14pt 行数）</param>
        public async Task<QuestionParameterItemDto> AddTypeAsync(string name, int spacingLines = 1)
        {
            // A null name is stored as an empty string, and leading and trailing whitespace is
            // removed before saving and logging.
            var trimmed = name?.Trim() ?? string.Empty;
            var all = await _typeRepository.GetListAsync();
            // The new row goes one past the current maximum, and gaps are not reused: with
            // SortOrders 1, 3 and 7 the new value is 8, and with no rows it is 1.
            var nextSortOrder = all.Count == 0 ? 1 : all.Max(e => e.SortOrder) + 1;

            var entity = new TestQuestionType
            {
                QuestionType = trimmed,
                SortOrder = nextSortOrder,
                QuestionSpacingLines = spacingLines
            };
            await _typeRepository.InsertAsync(entity);
            // entity.Id is read after InsertAsync, so the log shows whatever Id the repository
            // left on the entity.
            _logger.LogInformation("新增题目类型：Id={Id}, QuestionType={Name}, SortOrder={SortOrder}, QuestionSpacingLines={SpacingLines}", entity.Id, trimmed, nextSortOrder, spacingLines);
            return ToDto(entity);
        }

        /// <summary>
        /// 重命名题目类型
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="name">新名称</param>
        public async Task RenameTypeAsync(long id, string name)
        {
            var entity = await _typeRepository.GetByIdAsync(id)
                         ?? throw new InvalidOperationException("题目类型不存在");
            // Uses the same null and trim handling as AddTypeAsync, so renamed and newly added
            // names look alike.
            entity.QuestionType = name?.Trim() ?? string.Empty;
            await _typeRepository.UpdateAsync(entity);
            _logger.LogInformation("重命名题目类型：Id={Id}, QuestionType={Name}", id, entity.QuestionType);
        }

        /// <summary>
        /// 上移 / 下移题目类型（与相邻一条交换 SortOrder）
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="up">true=上移，false=下移</param>
        /// <returns>false 表示已到边界无需移动</returns>
        public async Task<bool> MoveTypeAsync(long id, bool up)
        {
            // Unlike the other edits, an unknown Id does not throw here. MoveAsync returns false
            // for it, the same result as a move past either end.
            return await MoveAsync(_typeRepository, id, up, "题目类型");
        }

        /// <summary>
        /// 更新题目类型的间距行数
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="spacingLines">14pt 行数</param>
        public async Task UpdateTypeSpacingAsync(long id, int spacingLines)
        {
            var entity = await _typeRepository.GetByIdAsync(id) ?? throw new InvalidOperationException("题目类型不存在");
            // The value is stored exactly as passed, with no range check in this method.
            entity.QuestionSpacingLines = spacingLines;
            await _typeRepository.UpdateAsync(entity);
            _logger.LogInformation("更新题目类型间距：Id={Id}, QuestionSpacingLines={SpacingLines}", id, spacingLines);
        }

        /// <summary>
        /// 获取全部题目来源（按 SortOrder+Id 排序）
        /// </summary>
        public async Task<List<QuestionParameterItemDto>> GetOriginsAsync()
        {
            var list = await _originRepository.GetListAsync();
            // Origins use the same SortOrder-then-Id order as types, so MoveOriginAsync works on
            // the positions shown here.
            return list.OrderBy(o => o.SortOrder).ThenBy(o => o.Id).Select(ToDto).ToList();
        }

        /// <summary>
        /// 过滤 IsEnabled，按 SortOrder+Id 排序后转换
        /// </summary>
        public async Task<List<QuestionParameterItemDto>> GetEnabledOriginsAsync()
        {
            var list = await _originRepository.GetListAsync();
            return list.Where(o => o.IsEnabled).OrderBy(o => o.SortOrder).ThenBy(o => o.Id).Select(ToDto).ToList();
        }

        /// <summary>
        /// 设置题目来源的启用状态
        /// </summary>
        public async Task SetOriginEnabledAsync(long id, bool isEnabled)
        {
            // Mirrors SetTypeEnabledAsync: a missing row throws before anything is saved.
            var entity = await _originRepository.GetByIdAsync(id) ?? throw new InvalidOperationException("题目来源不存在");
            entity.IsEnabled = isEnabled;
            await _originRepository.UpdateAsync(entity);
            _logger.LogInformation("设置题目来源启用状态：Id={Id}, IsEnabled={IsEnabled}", id, isEnabled);
        }

        /// <summary>
        /// 新增题目来源，排在末尾，返回新项 DTO
        /// </summary>
        /// <param name="name">来源名称</param>
        public async Task<QuestionParameterItemDto> AddOriginAsync(string name)
        {
            var trimmed = name?.Trim() ?? string.Empty;
            var all = await _originRepository.GetListAsync();
            // Same end-of-list rule as AddTypeAsync: the maximum SortOrder plus one, or 1 when the
            // table is empty.
            var nextSortOrder = all.Count == 0 ? 1 : all.Max(e => e.SortOrder) + 1;

            // Origins have no spacing field, so only the name and order are set here.
            var entity = new TestQuestionOrgin
            {
                QuestionOrgin = trimmed,
                SortOrder = nextSortOrder
            };
            await _originRepository.InsertAsync(entity);
            _logger.LogInformation("新增题目来源：Id={Id}, QuestionOrgin={Name}, SortOrder={SortOrder}", entity.Id, trimmed, nextSortOrder);
            return ToDto(entity);
        }

        /// <summary>
        /// 重命名题目来源
        /// </summary>
        public async Task RenameOriginAsync(long id, string name)
        {
            var entity = await _originRepository.GetByIdAsync(id)
                         ?? throw new InvalidOperationException("题目来源不存在");
            // Same normalisation as AddOriginAsync, so a null name becomes an empty string.
            entity.QuestionOrgin = name?.Trim() ?? string.Empty;
            await _originRepository.UpdateAsync(entity);
            _logger.LogInformation("重命名题目来源：Id={Id}, QuestionOrgin={Name}", id, entity.QuestionOrgin);
        }

        /// <summary>
        /// 上移 / 下移题目来源
        /// </summary>
        public async Task<bool> MoveOriginAsync(long id, bool up)
        {
            // The label only appears in the log message. The swap logic is shared with
            // MoveTypeAsync.
            return await MoveAsync(_originRepository, id, up, "题目来源");
        }

        /// <summary>
        /// 转换 TestQuestionType 为 DTO
        /// </summary>
        /// <param name="entity">类型实体</param>
        private static QuestionParameterItemDto ToDto(TestQuestionType entity)
        {
            // Copies the spacing lines so callers can lay out questions of this type without
            // loading the entity again.
            return new QuestionParameterItemDto
            {
                Id = entity.Id,
                Name = entity.QuestionType,
                SortOrder = entity.SortOrder,
                IsEnabled = entity.IsEnabled,
                QuestionSpacingLines = entity.QuestionSpacingLines
            };
        }

        /// <summary>
        /// 转换 TestQuestionOrgin 为 DTO
        /// </summary>
        /// <param name="entity">来源实体</param>
        private static QuestionParameterItemDto ToDto(TestQuestionOrgin entity)
        {
            // QuestionSpacingLines is not assigned, so an origin DTO holds whatever that property
            // starts with.
            return new QuestionParameterItemDto
            {
                Id = entity.Id,
                Name = entity.QuestionOrgin,
                SortOrder = entity.SortOrder,
                IsEnabled = entity.IsEnabled
            };
        }

        /// <summary>
        /// 按 SortOrder 排序后找目标项，与相邻一条交换 SortOrder
        /// </summary>
        /// <typeparam name="T">实现 ISortableEntity 的实体类型</typeparam>
        /// <param name="repository">对应的仓储</param>
        /// <param name="id">Id</param>
        /// <param name="up">true=上移，false=下移</param>
        /// <param name="label">日志标签</param>
        private async Task<bool> MoveAsync<T>(
            IRepository<T> repository,
            long id,
            bool up,
            string label) where T : class, ISortableEntity, new()
        {
            var all = await repository.GetListAsync();
            // The list is ordered exactly as the list methods return it, so "up" and "down" match
            // the positions a caller sees.
            var ordered = all.OrderBy(x => x.SortOrder).ThenBy(x => x.Id).ToList();
            // Disabled rows stay in this list, so a move can swap with a neighbour that the
            // enabled-only lists do not show.
            var index = ordered.FindIndex(x => x.Id == id);
            if (index < 0)
            {
                // An Id that matches no row returns false without saving anything.
                return false;
            }

            // Up means toward a lower index, which is a smaller SortOrder.
            var targetIndex = up ? index - 1 : index + 1;
            // Moving the first row up or the last row down falls outside the list. The method
            // returns false and nothing is saved.
            if (targetIndex < 0 || targetIndex >= ordered.Count)
            {
                return false;
            }

            var current = ordered[index];
            var target = ordered[targetIndex];

            (current.SortOrder, target.SortOrder) = (target.SortOrder, current.SortOrder);

            // Both rows changed, so both are written. Saving just one would leave two rows with
            // the same SortOrder.
            await repository.UpdateAsync(current);
            await repository.UpdateAsync(target);

            _logger.LogInformation("移动{Label}顺序：Id={Id} 与 {TargetId} 交换 SortOrder", label, current.Id, target.Id);
            // True means the two rows were swapped and both updates completed.
            return true;
        }
    }
}
