/*
 * InlineWatchParsers: finds where the functions of C, C++ and C# code start, for
 * FunctionStructure (NativeParsers.cs). Strings are UTF-16 (uint16_t), calls are cdecl.
 *
 * parse_c returns [count, line1, line2, ...]: the 1-based line of the name of each function
 * definition, ascending. The buffer belongs to the library until parser_clear.
 * replace returns a new string that free_string frees.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

enum { T_IDENT, T_PUNCT };

/* Punctuation codes: one character, or one of these for the two-character tokens. */
enum { P_SCOPE = 256, P_ARROW, P_LAMBDA, P_ASSIGN_OP };

typedef struct {
	int kind;
	int code;           /* T_PUNCT: the character or a P_ code */
	const uint16_t *text;
	int len;
	int line;
} token;

typedef struct {
	token *items;
	int count, capacity;
} token_list;

static int *result = NULL;

EXPORT int *parse_c(const uint16_t *code);
EXPORT void parser_clear(void);
EXPORT uint16_t *replace(const uint16_t *str, const uint16_t *from, const uint16_t *to);
EXPORT uint16_t *free_string(uint16_t *str);

static void add_token(token_list *list, int kind, int code, const uint16_t *text, int len, int line)
{
	if (list->count == list->capacity) {
		list->capacity = list->capacity ? list->capacity * 2 : 256;
		list->items = (token *)realloc(list->items, list->capacity * sizeof(token));
	}
	token *t = &list->items[list->count++];
	t->kind = kind;
	t->code = code;
	t->text = text;
	t->len = len;
	t->line = line;
}

static int is_ident_start(uint16_t c)
{
	return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '_' || c >= 128;
}

static int is_ident_char(uint16_t c)
{
	return is_ident_start(c) || (c >= '0' && c <= '9');
}

static int is_space(uint16_t c)
{
	return c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '\f' || c == '\v';
}

/* Skips a quoted literal that starts at p (on the quote). Backslash escapes unless verbatim,
   where a doubled quote stands for one. Returns the position after the closing quote. */
static const uint16_t *skip_quoted(const uint16_t *p, int verbatim, int *line)
{
	uint16_t quote = *p++;
	while (*p) {
		if (*p == '\n') {
			/* Only verbatim strings run on over a line end; anything else is unterminated. */
			if (!verbatim)
				return p;
			(*line)++;
		}
		if (!verbatim && *p == '\\' && p[1]) {
			if (p[1] == '\n')
				(*line)++;
			p += 2;
			continue;
		}
		if (*p == quote) {
			if (verbatim && p[1] == quote) {
				p += 2;
				continue;
			}
			return p + 1;
		}
		p++;
	}
	return p;
}

/* C++ raw string R"delim( ... )delim" and C# raw string """ ... """: p is on the first quote. */
static const uint16_t *skip_raw(const uint16_t *p, int cpp, int *line)
{
	const uint16_t *delim = p + 1, *end;
	int delim_len = 0, quotes = 0;
	if (cpp) {
		while (delim[delim_len] && delim[delim_len] != '(' && delim_len < 16)
			delim_len++;
		if (delim[delim_len] != '(')
			return skip_quoted(p, 0, line);
		p = delim + delim_len + 1;
	} else {
		while (p[quotes] == '"')
			quotes++;
		p += quotes;
	}
	for (; *p; p++) {
		if (*p == '\n')
			(*line)++;
		if (cpp && *p == ')' && memcmp(p + 1, delim, delim_len * sizeof(uint16_t)) == 0 && p[1 + delim_len] == '"')
			return p + delim_len + 2;
		if (!cpp && *p == '"') {
			for (end = p; *end == '"'; end++)
				;
			if (end - p >= quotes)
				return end;
			p = end - 1;
		}
	}
	return p;
}

/* Splits code into identifiers and punctuation, leaving out comments, strings, character
   literals, numbers and preprocessor lines. */
static void tokenize(const uint16_t *code, token_list *list)
{
	const uint16_t *p = code;
	int line = 1, line_start = 1;
	while (*p) {
		uint16_t c = *p;
		if (c == '\n') {
			line++;
			line_start = 1;
			p++;
			continue;
		}
		if (is_space(c)) {
			p++;
			continue;
		}
		if (c == '#' && line_start) {
			/* A preprocessor line, with its backslash continuations. */
			while (*p && *p != '\n') {
				if (*p == '\\' && (p[1] == '\n' || (p[1] == '\r' && p[2] == '\n'))) {
					p += (p[1] == '\r') ? 3 : 2;
					line++;
					continue;
				}
				p++;
			}
			continue;
		}
		line_start = 0;
		if (c == '/' && p[1] == '/') {
			while (*p && *p != '\n')
				p++;
			continue;
		}
		if (c == '/' && p[1] == '*') {
			p += 2;
			while (*p && !(*p == '*' && p[1] == '/')) {
				if (*p == '\n')
					line++;
				p++;
			}
			if (*p)
				p += 2;
			continue;
		}
		if (c == '"') {
			p = (p[1] == '"' && p[2] == '"') ? skip_raw(p, 0, &line) : skip_quoted(p, 0, &line);
			continue;
		}
		if (c == '\'') {
			p = skip_quoted(p, 0, &line);
			continue;
		}
		if ((c == '@' || c == '$') && (p[1] == '"' || ((p[1] == '@' || p[1] == '$') && p[2] == '"'))) {
			/* C# verbatim and interpolated strings. */
			int verbatim = c == '@' || p[1] == '@';
			p += (p[1] == '"') ? 1 : 2;
			p = (!verbatim && p[1] == '"' && p[2] == '"') ? skip_raw(p, 0, &line) : skip_quoted(p, verbatim, &line);
			continue;
		}
		if (c >= '0' && c <= '9') {
			/* A number, with its suffix and C++14 digit separators ('). */
			while (is_ident_char(*p) || *p == '.' || *p == '\'')
				p++;
			continue;
		}
		if (is_ident_start(c) || (c == '@' && is_ident_start(p[1]))) {
			const uint16_t *start = p++;
			while (is_ident_char(*p))
				p++;
			if (*p == '"' || *p == '\'') {
				/* An encoding prefix (L, u, U, u8) or a C++ raw string (R, LR, u8R, ...). */
				if (p[-1] == 'R' && *p == '"' && p - start <= 3)
					p = skip_raw(p, 1, &line);
				else if (p - start <= 2)
					p = skip_quoted(p, 0, &line);
				else
					add_token(list, T_IDENT, 0, start, (int)(p - start), line);
				continue;
			}
			add_token(list, T_IDENT, 0, start, (int)(p - start), line);
			continue;
		}
		{
			int code = c, len = 1;
			if (c == ':' && p[1] == ':')
				code = P_SCOPE, len = 2;
			else if (c == '-' && p[1] == '>')
				code = P_ARROW, len = 2;
			else if (c == '=' && p[1] == '>')
				code = P_LAMBDA, len = 2;
			else if (p[1] == '=' && c < 128 && strchr("=!<>+-*/%&|^", c))
				code = P_ASSIGN_OP, len = 2;
			add_token(list, T_PUNCT, code, p, len, line);
			p += len;
		}
	}
}

static int ident_is(const token *t, const char *word)
{
	int i;
	if (t->kind != T_IDENT)
		return 0;
	for (i = 0; i < t->len; i++)
		if (word[i] == 0 || t->text[i] != (uint16_t)(unsigned char)word[i])
			return 0;
	return word[i] == 0;
}

static int ident_in(const token *t, const char *const *words)
{
	for (; *words; words++)
		if (ident_is(t, *words))
			return 1;
	return 0;
}

/* Names that a ( may follow without starting a function. */
static const char *const control_words[] = {
	"if", "for", "foreach", "while", "switch", "catch", "using", "lock", "fixed", "return",
	"sizeof", "typeof", "new", "else", "do", "throw", "when", "nameof", "default", "checked",
	"unchecked", "case", "await", "yield", "in", "is", "as", "alignof", "alignas", "decltype",
	"static_assert", "delete", "co_return", "co_await", "co_yield", "noexcept", "requires",
	"__attribute__", "__declspec", "constexpr", "stackalloc", "base", "this", 0
};

/* Words before a name that make its ( something other than a function's parameters. */
static const char *const type_words[] = {
	"class", "struct", "record", "interface", "enum", "union", "namespace", "new", 0
};

/* What may stand between a function's ) and its {, followed by its own ( ... ). */
static const char *const trailing_words[] = {
	"noexcept", "throw", "decltype", "__attribute__", "__declspec", "requires", "alignas", 0
};

static int is_punct(const token *t, int code)
{
	return t->kind == T_PUNCT && t->code == code;
}

/* Index after the group that opens at i with open and closes with close. */
static int skip_group(const token_list *list, int i, int open, int close)
{
	int depth = 0;
	for (; i < list->count; i++) {
		if (is_punct(&list->items[i], open))
			depth++;
		else if (is_punct(&list->items[i], close) && --depth == 0)
			return i + 1;
	}
	return i;
}

static void add_start(int **lines, int *count, int *capacity, int line)
{
	if (*count == *capacity) {
		*capacity = *capacity ? *capacity * 2 : 64;
		*lines = (int *)realloc(*lines, *capacity * sizeof(int));
	}
	(*lines)[(*count)++] = line;
}

/* The line of the name before the ( at index i, or 0 when that ( does not follow a name that
   could be a function's. */
static int name_line(const token_list *list, int i)
{
	const token *t = list->items;
	int j = i - 1, depth = 0;
	if (j >= 0 && is_punct(&t[j], '>')) {
		/* A generic method: the name stands before the matching <. */
		for (; j >= 0; j--) {
			if (is_punct(&t[j], '>'))
				depth++;
			else if (is_punct(&t[j], '<') && --depth == 0)
				break;
			else if (t[j].kind == T_PUNCT && !is_punct(&t[j], ',') && !is_punct(&t[j], P_SCOPE) && !is_punct(&t[j], '.')
				&& !is_punct(&t[j], '*') && !is_punct(&t[j], '&') && !is_punct(&t[j], '[') && !is_punct(&t[j], ']')
				&& !is_punct(&t[j], '?'))
				return 0;
		}
		j--;
	}
	if (j < 0 || t[j].kind != T_IDENT || ident_in(&t[j], control_words))
		return 0;
	if (j > 0 && ident_in(&t[j - 1], type_words))
		return 0;
	return t[j].line;
}

static int *parse_tokens(const token_list *list)
{
	const token *t = list->items;
	int *lines = NULL, count = 0, capacity = 0;
	int i = 0;
	/* The header is what stands since the last ;, { or } outside function bodies. */
	int candidate = 0;      /* line of the name of a function whose ( ... ) has closed */
	int init_list = 0;      /* a : after it: C++ initializer list or C# base/this call */
	int where = 0;          /* a where after it: C# constraints */
	int blocked = 0;        /* an = or => makes the header an initializer or expression body */

	while (i < list->count) {
		const token *tok = &t[i];
		if (is_punct(tok, ';') || is_punct(tok, '}')) {
			candidate = init_list = where = blocked = 0;
			i++;
		} else if (is_punct(tok, '{')) {
			if (candidate && !blocked && init_list && !where && i > 0
				&& (t[i - 1].kind == T_IDENT || is_punct(&t[i - 1], '>'))) {
				/* A member initialised with braces, x{1}, inside the initializer list. */
				i = skip_group(list, i, '{', '}');
			} else if (candidate && !blocked) {
				/* A function body: what it holds starts no function. */
				add_start(&lines, &count, &capacity, candidate);
				i = skip_group(list, i, '{', '}');
				candidate = init_list = where = blocked = 0;
			} else {
				/* A namespace, class, property or initializer: its content is looked at. */
				candidate = init_list = where = blocked = 0;
				i++;
			}
		} else if (is_punct(tok, '(')) {
			int line = 0;
			if (!candidate || (!init_list && !where && i > 0 && t[i - 1].kind == T_IDENT && !ident_in(&t[i - 1], trailing_words)))
				line = name_line(list, i);
			if (line && !blocked) {
				candidate = line;
				init_list = where = 0;
			}
			i = skip_group(list, i, '(', ')');
		} else if (is_punct(tok, '[')) {
			/* Attributes and array sizes. */
			i = skip_group(list, i, '[', ']');
		} else if (is_punct(tok, '=') || is_punct(tok, P_LAMBDA)) {
			blocked = 1;
			i++;
		} else if (is_punct(tok, ':')) {
			if (candidate)
				init_list = 1;
			i++;
		} else if (ident_is(tok, "operator")) {
			/* The operator's symbol belongs to the name: operator==(, operator()(. */
			int j = i + 1;
			if (j + 1 < list->count && is_punct(&t[j], '(') && is_punct(&t[j + 1], ')'))
				j += 2;
			while (j < list->count && !is_punct(&t[j], '(') && !is_punct(&t[j], ';') && !is_punct(&t[j], '{'))
				j++;
			if (j < list->count && is_punct(&t[j], '(')) {
				if (!blocked) {
					candidate = tok->line;
					init_list = where = 0;
				}
				i = skip_group(list, j, '(', ')');
			} else
				i = j;
		} else if (candidate && ident_is(tok, "where")) {
			where = 1;
			i++;
		} else if (candidate && !where && ident_in(tok, type_words) && !ident_is(tok, "new")) {
			/* A class after something that looked like a call, e.g. a macro without ;. */
			candidate = init_list = where = blocked = 0;
			i++;
		} else
			i++;
	}

	result = (int *)malloc((count + 1) * sizeof(int));
	result[0] = count;
	if (count)
		memcpy(result + 1, lines, count * sizeof(int));
	free(lines);
	return result;
}

EXPORT int *parse_c(const uint16_t *code)
{
	token_list list = { NULL, 0, 0 };
	parser_clear();
	tokenize(code, &list);
	parse_tokens(&list);
	free(list.items);
	return result;
}

EXPORT void parser_clear(void)
{
	free(result);
	result = NULL;
}

static size_t length16(const uint16_t *s)
{
	size_t n = 0;
	while (s[n])
		n++;
	return n;
}

EXPORT uint16_t *replace(const uint16_t *str, const uint16_t *from, const uint16_t *to)
{
	size_t str_len = length16(str), from_len = length16(from), to_len = length16(to);
	size_t hits = 0, i, out = 0;
	uint16_t *copy;
	for (i = 0; from_len && i + from_len <= str_len; ) {
		if (memcmp(str + i, from, from_len * sizeof(uint16_t)) == 0) {
			hits++;
			i += from_len;
		} else
			i++;
	}
	copy = (uint16_t *)malloc((str_len + hits * to_len - hits * from_len + 1) * sizeof(uint16_t));
	for (i = 0; i < str_len; ) {
		if (from_len && i + from_len <= str_len && memcmp(str + i, from, from_len * sizeof(uint16_t)) == 0) {
			memcpy(copy + out, to, to_len * sizeof(uint16_t));
			out += to_len;
			i += from_len;
		} else
			copy[out++] = str[i++];
	}
	copy[out] = 0;
	return copy;
}

EXPORT uint16_t *free_string(uint16_t *str)
{
	free(str);
	return NULL;
}
