#!/usr/bin/python3
# STAND-IN, not a product part: a plain replacement for the branch's Microsoft SQL Server 2012 (instance A2006)
# that AutoCount keeps its books in, so the connector's unchanged code can run here. It speaks enough TDS 7.4 for
# Mono's System.Data.SqlClient (SQL Server Browser on UDP 1434, PRELOGIN without encryption, LOGIN7, SQL batches,
# sp_executesql, transaction manager requests, attention) and hands every query to PostgreSQL, which does the real
# work: each book (AED_...) and master is a PostgreSQL database loaded from autocount.sql and demo-books.sql.
# T-SQL is rewritten only where PostgreSQL differs, as far as the connector's queries and contracts need.
#   python3 sqlserver.py load    create master and the demo books (as a PostgreSQL superuser; stubs/start makes root one)
#   python3 sqlserver.py serve   answer on UDP 1434 and TCP 1433 (SQLSTANDIN_PORT) until stopped
import datetime, decimal, os, re, socket, socketserver, struct, sys, threading, traceback
import psycopg2

HERE = os.path.dirname(os.path.abspath(__file__))
INSTANCE = os.environ.get('SQLSTANDIN_INSTANCE', 'A2006')
PORT = int(os.environ.get('SQLSTANDIN_PORT', '1433'))
MACHINE = socket.gethostname()
VERSION = '11.0.7001.0'
BOOKS = ['AED_PARK', 'AED_RIVER']
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS

# ---- schema: the AutoCount tables, declared with SQL Server types -------------------------------------------
TYPES = {  # name: (system_type_id, max_length, precision, scale, postgres type)
    'bit': (104, 1, 1, 0, 'boolean'), 'smallint': (52, 2, 5, 0, 'smallint'), 'int': (56, 4, 10, 0, 'integer'),
    'bigint': (127, 8, 19, 0, 'bigint'), 'datetime': (61, 8, 23, 3, 'timestamp(3)'), 'date': (40, 3, 10, 0, 'date'),
    'decimal': (106, None, None, None, 'numeric'), 'nvarchar': (231, None, 0, 0, 'varchar'),
    'varchar': (167, None, 0, 0, 'varchar'), 'char': (175, None, 0, 0, 'char'), 'ntext': (99, 16, 0, 0, 'text')}

def parse_schema():
    tables = []
    text = re.sub(r'--[^\n]*', '', open(os.path.join(HERE, 'autocount.sql')).read())
    for name, body in re.findall(r'CREATE TABLE (\w+) \((.*?)\);', text, re.S):
        cols = []
        for col in re.split(r',\s*(?![^()]*\))', body.strip()):
            m = re.match(r'(\w+) (\w+)(?:\((\d+)(?:,(\d+))?\))? (NOT NULL|NULL)$', col.strip())
            if not m: raise ValueError('schema line: ' + col)
            cname, t, a, b, null = m.groups()
            tid, length, prec, scale, pg = TYPES[t]
            if t == 'decimal': p = int(a); length, prec, scale, pg = (5 if p <= 9 else 9 if p <= 19 else 13 if p <= 28 else 17), p, int(b or 0), 'numeric(%d,%d)' % (p, int(b or 0))
            elif t in ('nvarchar', 'varchar', 'char'): length, pg = int(a) * (2 if t == 'nvarchar' else 1), '%s(%s)' % (pg, a)
            cols.append((cname, t, tid, length, prec, scale, null == 'NULL', pg))
        tables.append((name, cols))
    return tables

def load():
    tables = parse_schema()
    admin = psycopg2.connect(dbname='postgres'); admin.autocommit = True
    for db in ['master'] + BOOKS:
        admin.cursor().execute('DROP DATABASE IF EXISTS "%s"' % db)
        admin.cursor().execute('CREATE DATABASE "%s"' % db)
        con = psycopg2.connect(dbname=db); con.autocommit = True; cur = con.cursor()
        cur.execute('CREATE SCHEMA dbo; CREATE SCHEMA sys;'
                    'CREATE TABLE sys.schemas (schema_id int, name varchar(128));'
                    'CREATE TABLE sys.tables (object_id int, name varchar(128), schema_id int);'
                    'CREATE TABLE sys.types (user_type_id int, system_type_id int, name varchar(128));'
                    'CREATE TABLE sys.columns (object_id int, column_id int, name varchar(128), system_type_id int, user_type_id int, max_length smallint, "precision" int, scale int, is_nullable boolean);'
                    "INSERT INTO sys.schemas VALUES (1,'dbo'),(4,'sys');"
                    'CREATE FUNCTION type_name(integer) RETURNS varchar AS $$ SELECT name FROM sys.types WHERE user_type_id=$1 $$ LANGUAGE sql STABLE;'
                    "CREATE VIEW sys.databases AS SELECT datname::varchar(128) AS name, 0 AS state FROM pg_database WHERE datname='master' OR datname LIKE 'AED\\_%';")
        for t, (tid, _, _, _, _) in TYPES.items(): cur.execute('INSERT INTO sys.types VALUES (%s,%s,%s)', (tid, tid, t))
        if db != 'master':
            for i, (name, cols) in enumerate(tables):
                cur.execute('CREATE TABLE dbo.%s (%s)' % (name, ','.join('"%s" %s%s' % (c[0].lower(), c[7], '' if c[6] else ' NOT NULL') for c in cols)))
                cur.execute('INSERT INTO sys.tables VALUES (%s,%s,1)', (1000 + i, name))
                for j, c in enumerate(cols): cur.execute('INSERT INTO sys.columns VALUES (%s,%s,%s,%s,%s,%s,%s,%s,%s)', (1000 + i, j + 1, c[0], c[2], c[2], c[3], c[4], c[5], c[6]))
            cur.execute('ALTER DATABASE "%s" SET search_path = dbo, public' % db)
        con.close()
    os.execvp('psql', ['psql', '-q', '-v', 'ON_ERROR_STOP=1', '-d', 'master', '-f', os.path.join(HERE, 'demo-books.sql')])

def case_map():
    names = {}
    for name, cols in parse_schema():
        names.setdefault(name.lower(), name)
        for c in cols: names.setdefault(c[0].lower(), c[0])
    return names

# ---- T-SQL to PostgreSQL ------------------------------------------------------------------------------------
TOKEN = re.compile(r"\s+|--[^\n]*|/\*.*?\*/|N?'(?:[^']|'')*'|\[[^\]]*\]|@@?\w+|\d+(?:\.\d+)?|\w+|<>|<=|>=|!=|.", re.S)
PGTYPE = {'nvarchar': 'varchar', 'nchar': 'char', 'datetime': 'timestamp(3)', 'bit': 'boolean', 'int': 'integer', 'decimal': 'numeric', 'varbinary': 'bytea'}

def tokens(sql):
    out = []
    for t in TOKEN.findall(sql):
        if t[0].isspace() or t.startswith('--') or t.startswith('/*'): out.append(' ')
        elif t.startswith("N'"): out.append(t[1:])
        elif t.startswith('['): out.append(t[1:-1])
        else: out.append(t)
    return out

def words(toks): return [t.upper() for t in toks if t.strip()]

def close(toks, i):  # index of the ')' matching toks[i] == '('
    depth = 0
    for j in range(i, len(toks)):
        depth += (toks[j] == '(') - (toks[j] == ')')
        if depth == 0: return j
    raise SqlError(102, 'Incorrect syntax near ")".')

def nxt(toks, i):
    while i < len(toks) and not toks[i].strip(): i += 1
    return i

def args(toks, sep=','):  # split a token list on its depth-0 separators
    out, cur, depth = [], [], 0
    for t in toks:
        depth += (t == '(') - (t == ')')
        if t == sep and depth == 0: out.append(cur); cur = []
        else: cur.append(t)
    return out + [cur]

def pgtype(toks):
    s = ''.join(toks).strip().lower().replace(' ', '')
    m = re.match(r'(\w+)(\(.*\))?$', s)
    base, size = m.group(1), m.group(2) or ''
    if size == '(max)': return 'bytea' if base == 'varbinary' else 'text'
    return PGTYPE.get(base, base) + ('' if base in ('datetime', 'bit', 'int') else size)

class SqlError(Exception):
    def __init__(self, number, text): Exception.__init__(self, text); self.number = number

class Rewriter:
    def __init__(self, session, params): self.s, self.p = session, params

    def literal(self, v):
        if v is None: return 'NULL'
        if isinstance(v, bool): return 'TRUE' if v else 'FALSE'
        if isinstance(v, (int, decimal.Decimal)): return str(v)
        if isinstance(v, datetime.datetime): return "TIMESTAMP '%s'" % v.isoformat(' ')
        return "'" + str(v).replace("'", "''") + "'"

    def expr(self, toks):
        out, i = [], 0
        while i < len(toks):
            t, u = toks[i], toks[i].upper()
            j = nxt(toks, i + 1)
            call = j < len(toks) and toks[j] == '('
            if t.startswith("'"): out.append(t.replace('[_]', '\\_').replace('[%]', '\\%'))
            elif u == '@@TRANCOUNT': out.append(str(self.s.trancount))
            elif t.startswith('@'):
                if t.lower() not in self.p: raise SqlError(137, 'Must declare the scalar variable "%s".' % t)
                out.append(self.literal(self.p[t.lower()]))
            elif call and u in ('CONVERT', 'CAST', 'SERVERPROPERTY', 'CONNECTIONPROPERTY', 'DB_NAME', 'DATALENGTH', 'COUNT_BIG'):
                e = close(toks, j); a = args(toks[j + 1:e]); i = e + 1
                if u == 'CONVERT':
                    if len(a) == 3 and ''.join(a[2]).strip() == '126':
                        out.append("regexp_replace(to_char(%s,'YYYY-MM-DD\"T\"HH24:MI:SS.MS'),'\\.000$','')" % self.expr(a[1]))
                    elif pgtype(a[0]) == 'bytea': out.append("convert_to(CAST(%s AS text),'UTF8')" % self.expr(a[1]))
                    else: out.append('CAST(%s AS %s)' % (self.expr(a[1]), pgtype(a[0])))
                elif u == 'CAST':
                    k = max(x for x in range(len(a[0])) if a[0][x].upper() == 'AS')
                    out.append('CAST(%s AS %s)' % (self.expr(a[0][:k]), pgtype(a[0][k + 1:])))
                elif u in ('SERVERPROPERTY', 'CONNECTIONPROPERTY'):
                    key = ''.join(a[0]).strip().strip("'").lower()
                    value = {'machinename': MACHINE, 'instancename': INSTANCE,
                             'productversion': VERSION, 'net_transport': 'Shared memory'}.get(key)
                    out.append(self.literal(value))
                elif u == 'DB_NAME': out.append(self.literal(self.s.database))
                elif u == 'DATALENGTH': out.append('(2*char_length(CAST(%s AS text)))' % self.expr(a[0]))
                else: out.append('COUNT(%s)' % self.expr(a[0]))
                continue
            elif u == 'TOP':
                k = nxt(toks, i + 1)
                if toks[k] == '(': e = close(toks, k); n = ''.join(toks[k + 1:e]).strip()
                else: e, n = k, toks[k]
                self.limits.append(self.expr(tokens(n)))
                out.append(''); i = e + 1; continue
            elif u == 'LIKE': out.append('ILIKE')
            elif u == 'OUTER' and words(toks[i:i + 3])[:2] == ['OUTER', 'APPLY']:
                k = nxt(toks, nxt(toks, i + 1) + 1); e = close(toks, k); a = nxt(toks, e + 1)
                out.append('LEFT JOIN LATERAL (%s) %s ON TRUE' % (self.sub(toks[k + 1:e]), toks[a]))
                i = a + 1; continue
            elif t == '(':
                e = close(toks, i); out.append('(' + self.sub(toks[i + 1:e]) + ')'); i = e + 1; continue
            else: out.append(t)
            i += 1
        return ''.join(out)

    def sub(self, toks): return Rewriter(self.s, self.p).statement(toks)

    def finish(self, sql):
        for n in self.limits: sql = sql + ' LIMIT ' + n
        return sql

    def statement(self, toks):
        self.limits = []
        return self.finish(self.expr(toks))

def names_in(toks):  # result column case: the word after AS, else the first spelling in the statement
    seen, after = {}, {}
    ws = [t for t in toks if t.strip()]
    for k, w in enumerate(ws):
        if re.match(r'[A-Za-z_]\w*$', w):
            seen.setdefault(w.lower(), w)
            if k and ws[k - 1].upper() == 'AS': after[w.lower()] = w
    seen.update(after)
    return seen

# ---- TDS ----------------------------------------------------------------------------------------------------
def bvarchar(s): b = s.encode('utf-16-le'); return bytes([len(s)]) + b
def usvarchar(s): b = s.encode('utf-16-le'); return struct.pack('<H', len(s)) + b
def done(token, status, count=0, cmd=0xC1): return bytes([token]) + struct.pack('<HHQ', status, cmd, count)
def envchange(kind, new, old): body = bytes([kind]) + new + old; return b'\xe3' + struct.pack('<H', len(body)) + body
def error(number, text, cls=16):
    body = struct.pack('<iBB', number, 1, cls) + usvarchar(text[:2000]) + bvarchar(MACHINE + '\\' + INSTANCE) + bvarchar('') + struct.pack('<i', 1)
    return b'\xaa' + struct.pack('<H', len(body)) + body

EPOCH = datetime.datetime(1900, 1, 1)

def column(name, oid, values):
    if oid == 16: meta, enc = b'\x68\x01', lambda v: b'\x01' + bytes([1 if v else 0])
    elif oid in (20, 21, 23):
        n = {20: 8, 21: 2, 23: 4}[oid]; fmt = {8: '<q', 2: '<h', 4: '<i'}[n]
        meta, enc = b'\x26' + bytes([n]), lambda v: bytes([n]) + struct.pack(fmt, v)
    elif oid == 1700:
        scale = max([-v.as_tuple().exponent for v in values if v is not None] + [0])
        def enc(v):
            m = int((abs(v) * (10 ** scale)).to_integral_value())
            return b'\x11' + bytes([0 if v < 0 else 1]) + m.to_bytes(16, 'little')
        meta = b'\x6a\x11' + bytes([38, scale])
    elif oid in (1114, 1184):
        def enc(v):
            d = v.replace(tzinfo=None) - EPOCH
            return b'\x08' + struct.pack('<iI', d.days, round((d.seconds + d.microseconds / 1e6) * 300))
        meta = b'\x6f\x08'
    elif oid == 1082: meta, enc = b'\x28', lambda v: b'\x03' + (v - datetime.date(1, 1, 1)).days.to_bytes(3, 'little')
    else:
        meta = b'\xe7\x40\x1f' + COLLATION
        def enc(v): b = str(v).encode('utf-16-le'); return struct.pack('<H', len(b)) + b
    null = b'\xff\xff' if meta[0] == 0xe7 else b'\x00'
    return struct.pack('<IH', 0, 0x0009) + meta + bvarchar(name), lambda v: null if v is None else enc(v)

def read_type(buf, i):  # the parameter types the connector sends: nvarchar, ntext (a long statement), bigint, int, datetime, bit
    t = buf[i]; i += 1
    if t in (0x26, 0x68, 0x6f): return t, buf[i], i + 1
    if t == 0xe7: return t, struct.unpack_from('<H', buf, i)[0], i + 7
    if t == 0x63: return t, None, i + 9
    raise SqlError(8009, 'Unsupported parameter type 0x%02x' % t)

def read_value(buf, i, t, info):
    if t == 0xe7 and info == 0xFFFF:  # PLP
        total = struct.unpack_from('<Q', buf, i)[0]; i += 8
        if total == 0xFFFFFFFFFFFFFFFF: return None, i
        data = b''
        while True:
            n = struct.unpack_from('<I', buf, i)[0]; i += 4
            if n == 0: return data.decode('utf-16-le'), i
            data += buf[i:i + n]; i += n
    if t == 0xe7:
        n = struct.unpack_from('<H', buf, i)[0]; i += 2
        return (None, i) if n == 0xFFFF else (buf[i:i + n].decode('utf-16-le'), i + n)
    if t == 0x63:
        n = struct.unpack_from('<i', buf, i)[0]; i += 4
        return (None, i) if n < 0 else (buf[i:i + n].decode('utf-16-le'), i + n)
    n = buf[i]; i += 1
    if n == 0: return None, i
    data = buf[i:i + n]; i += n
    if t == 0x26: return int.from_bytes(data, 'little', signed=True), i
    if t == 0x68: return data[0] != 0, i
    d, ticks = struct.unpack('<iI', data); return EPOCH + datetime.timedelta(days=d, milliseconds=round(ticks * 10 / 3)), i

class Session(socketserver.BaseRequestHandler):
    def recv(self, n):
        data = b''
        while len(data) < n:
            part = self.request.recv(n - len(data))
            if not part: raise EOFError
            data += part
        return data

    def message(self):
        kind, body = None, b''
        while True:
            head = self.recv(8); kind = head[0]; body += self.recv(struct.unpack('>H', head[2:4])[0] - 8)
            if head[1] & 1: return kind, body

    def send(self, data, kind=4):
        size = 4096 - 8
        for k in range(0, max(len(data), 1), size):
            part = data[k:k + size]; last = k + size >= len(data)
            self.request.sendall(struct.pack('>BBHHBB', kind, 1 if last else 0, len(part) + 8, 52, 1, 0) + part)

    def handle(self):
        self.trancount, self.isolation, self.pg, self.database = 0, 'READ COMMITTED', None, 'master'
        try:
            while True:
                kind, body = self.message()
                if kind == 0x12: self.send(self.prelogin())
                elif kind == 0x10: self.send(self.login(body))
                elif kind == 0x06: self.send(done(0xfd, 0x20))
                elif kind in (0x01, 0x03, 0x0e):
                    try:
                        self.send({0x01: self.batch, 0x03: self.rpc, 0x0e: self.transaction}[kind](body[struct.unpack_from('<I', body)[0]:]))
                    except SqlError as e: print('%s: %s' % (self.database, e), file=sys.stderr, flush=True); self.send(error(e.number, str(e)) + done(0xfd, 0x02))
                    except Exception as e: traceback.print_exc(); self.send(error(50000, 'Stand-in failure: %r' % e) + done(0xfd, 0x02))
                else: raise EOFError
        except (EOFError, ConnectionError, OSError): pass
        finally:
            if self.pg is not None: self.pg.close()

    def prelogin(self):
        opts = [(0, bytes([11, 0, 0x1B, 0x59, 0, 0])), (1, b'\x02'), (2, b'\x00'), (3, b''), (4, b'\x00')]
        head, data, off = b'', b'', 5 * len(opts) + 1
        for k, v in opts: head += struct.pack('>BHH', k, off + len(data), len(v)); data += v
        return head + b'\xff' + data

    def login(self, body):
        off, cch = struct.unpack_from('<HH', body, 68)
        self.database = body[off:off + cch * 2].decode('utf-16-le') or 'master'
        try: self.pg = psycopg2.connect(dbname=self.database); self.pg.autocommit = True
        except psycopg2.Error:
            return error(4060, 'Cannot open database "%s" requested by the login. The login failed.' % self.database, 11) + done(0xfd, 0x02)
        ack = b'\x01' + bytes([0x74, 0, 0, 4]) + bvarchar('Microsoft SQL Server') + bytes([11, 0, 0x1B, 0x59])
        return (b'\xad' + struct.pack('<H', len(ack)) + ack + envchange(1, bvarchar(self.database), bvarchar('master'))
                + envchange(7, bytes([5]) + COLLATION, b'\x00') + envchange(4, bvarchar('4096'), bvarchar('4096')) + done(0xfd, 0))

    def descriptor(self): return bytes([8]) + struct.pack('<Q', 1)

    def begin(self):
        if self.trancount == 0: self.pg.cursor().execute('BEGIN ISOLATION LEVEL ' + self.isolation + ' READ ONLY')
        self.trancount += 1
        return envchange(8, self.descriptor(), b'\x00')

    def end(self, commit):
        if self.trancount == 0: raise SqlError(3902, 'The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.')
        self.pg.cursor().execute('COMMIT' if commit else 'ROLLBACK'); self.trancount = 0
        return envchange(9 if commit else 10, b'\x00', self.descriptor())

    def transaction(self, body):
        kind = struct.unpack_from('<H', body)[0]
        if kind == 5:
            self.isolation = {1: 'READ UNCOMMITTED', 2: 'READ COMMITTED', 3: 'REPEATABLE READ', 4: 'SERIALIZABLE', 5: 'REPEATABLE READ'}.get(body[2], 'READ COMMITTED')
            out = self.begin()
        elif kind in (7, 8): out = self.end(kind == 7)
        else: raise SqlError(8009, 'Unsupported transaction request %d' % kind)
        return out + done(0xfd, 0)

    def batch(self, body): return self.run(body.decode('utf-16-le'), {}, 0xfd)

    def rpc(self, body):
        n = struct.unpack_from('<H', body)[0]; i = 2
        if n == 0xFFFF: proc = struct.unpack_from('<H', body, i)[0]; i += 2
        else: proc = body[i:i + n * 2].decode('utf-16-le'); i += n * 2
        if proc not in (10, 'sp_executesql'): raise SqlError(2812, 'Could not find stored procedure.')
        i += 2; values = []
        while i < len(body) and body[i] not in (0x80, 0xff, 0xfe):
            ln = body[i]; name = body[i + 1:i + 1 + ln * 2].decode('utf-16-le'); i += 1 + ln * 2 + 1
            t, info, i = read_type(body, i); v, i = read_value(body, i, t, info); values.append((name, v))
        sql = values[0][1]; params = {n.lower(): v for n, v in values[2:]}
        return self.run(sql, params, 0xff) + b'\x79' + struct.pack('<i', 0) + done(0xfe, 0, 0, 0xe0)

    def run(self, sql, params, token):
        out, stmts = b'', [st for st in args(tokens(sql), ';') if ''.join(st).strip()]
        for k, st in enumerate(stmts):
            more = 0x01 if k < len(stmts) - 1 or token == 0xff else 0
            try: out += self.statement(st, params, token, more)
            except psycopg2.Error as e:
                print('%s: %s' % (self.database, (e.pgerror or str(e)).strip()), file=sys.stderr, flush=True)
                number = {'42P01': 208, '42703': 207, '42601': 102, '57014': 3617, '25P02': 3930}.get(e.pgcode, 8114)
                if self.trancount and e.pgcode != '57014': self.pg.cursor().execute('ROLLBACK'); self.trancount = 0
                return out + error(number, 'Stand-in: ' + (e.pgerror or str(e)).strip().splitlines()[0]) + done(token, 0x02 | (0x01 if token == 0xff else 0))
        return out or done(token, 0x01 if token == 0xff else 0)

    def statement(self, st, params, token, more):
        w = words(st)
        if w[0] == 'SET':
            if w[1:4] == ['TRANSACTION', 'ISOLATION', 'LEVEL']: self.isolation = ' '.join(w[4:])
            return done(token, more, 0, 0xc2)
        if w[0] == 'BEGIN' and w[1:2] in (['TRAN'], ['TRANSACTION']): return self.begin() + done(token, more, 0, 0xd4)
        if w[0] in ('COMMIT', 'ROLLBACK'): return self.end(w[0] == 'COMMIT') + done(token, more, 0, 0xd5)
        if w[:2] == ['IF', '@@TRANCOUNT'] and w[2:4] == ['>', '0'] and w[4] in ('ROLLBACK', 'COMMIT'):
            return (self.end(w[4] == 'COMMIT') if self.trancount else b'') + done(token, more, 0, 0xd5)
        if w[0] not in ('SELECT', 'WITH'): raise SqlError(156, 'Stand-in accepts SELECT statements only.')
        cur = self.pg.cursor(); cur.execute(Rewriter(self, params).statement(st))
        rows = cur.fetchall(); spelled = names_in(st)
        cols = [column(spelled.get(d.name, CASE.get(d.name, d.name)), d.type_code, [r[k] for r in rows]) for k, d in enumerate(cur.description)]
        out = b'\x81' + struct.pack('<H', len(cols)) + b''.join(c[0] for c in cols)
        for r in rows: out += b'\xd1' + b''.join(c[1](v) for c, v in zip(cols, r))
        return out + done(token, more | 0x10, len(rows))

class Browser(socketserver.BaseRequestHandler):
    def handle(self):
        data, sock = self.request
        if data[:1] in (b'\x02', b'\x03', b'\x04'):
            text = 'ServerName;%s;InstanceName;%s;IsClustered;No;Version;%s;tcp;%d;;' % (MACHINE.upper(), INSTANCE, VERSION, PORT)
            sock.sendto(b'\x05' + struct.pack('<H', len(text)) + text.encode('ascii'), self.client_address)

class Tcp(socketserver.ThreadingTCPServer): allow_reuse_address = True; daemon_threads = True

if __name__ == '__main__':
    if sys.argv[1:] == ['load']: load()
    else:
        CASE = case_map()
        threading.Thread(target=socketserver.UDPServer(('0.0.0.0', 1434), Browser).serve_forever, daemon=True).start()
        Tcp(('0.0.0.0', PORT), Session).serve_forever()
