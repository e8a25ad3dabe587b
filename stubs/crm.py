#!/usr/bin/python3
# STAND-IN, not a product part: a plain replacement for the CRM web service that the connector reports to. It
# answers, over HTTPS on 127.0.0.1:443, every action the connector calls on talrazo.com, talrazo.example,
# crm.example and loyalty.example, with the CRM's side held in crm.json and its state (pairing, sequences,
# snapshots and their pages, tickets, leases) kept between calls. Every request it receives is written as a JSON
# file into the received/ folder beside its state, where a person can read it.
#   python3 crm.py STATE_DIR CERT KEY
import hashlib, html, json, os, secrets, ssl, sys, threading, time
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))
STATE_DIR, CERT, KEY = sys.argv[1:4]
LOCK = threading.Lock()
CONTRACT = hashlib.sha256(open(os.path.join(HERE, '..', 'Configuration.contract'), 'rb').read()).hexdigest()
STATE_FILE = os.path.join(STATE_DIR, 'crm-state.json')

def sha(text): return hashlib.sha256(text.encode('utf-8')).hexdigest()
def utc(t): return datetime.fromtimestamp(t, timezone.utc).strftime('%Y-%m-%dT%H:%M:%SZ')

if os.path.exists(STATE_FILE): S = json.load(open(STATE_FILE))
else:
    S = json.load(open(os.path.join(HERE, 'crm.json')))
    S.update(server=None, seq={}, snapshots={}, leases={}, setupTickets={}, batchDone={}, received=0)
    for b in S['branches']: b['ticket'] = [secrets.token_hex(16), 0]

class Fail(Exception):
    def __init__(self, status, code): Exception.__init__(self, code); self.status, self.code = status, code

def branch(workshop):
    for b in S['branches']:
        if b['workshop'] == workshop: return b
    raise Fail(404, 'branch_unknown')

def seq(kind, workshop): return S['seq'].get(kind + ':' + workshop, 0)

def identity(): return {'sourceHost': S['server']['sourceHost'], 'instance': S['server']['instance']}

def snapshot(kind, body, pages_key, hash_key, data_key):
    """A page of a paged snapshot: complete once every page came and the page hashes roll up to the hash sent."""
    b = branch(body['workshop'])
    if body['book'] != b['book'] or body['sourceHost'] != S['server']['sourceHost'] or body['instance'] != S['server']['instance']: raise Fail(409, 'source_mapping_changed')
    snap = S['snapshots'].get(kind + ':' + body['snapshotId'])
    if not (snap and snap['complete']):
        if body['sequence'] != seq(kind, b['workshop']) + 1: raise Fail(409, 'sequence_differs')
        snap = S['snapshots'].setdefault(kind + ':' + body['snapshotId'], {'pages': {}, 'count': body[pages_key], 'complete': False})
        snap['pages'][str(body['page'])] = sha(body[data_key])
        snap['complete'] = len(snap['pages']) == snap['count'] and sha(''.join(snap['pages'][str(i)] for i in range(snap['count']))) == body[hash_key]
        if snap['complete']: S['seq'][kind + ':' + b['workshop']] = body['sequence']
    return {'ok': True, 'sequence': body['sequence'], 'snapshotId': body['snapshotId'], 'page': body['page'], 'complete': snap['complete']}

def tracked_profile(b):
    ticket = b['ticket']
    if ticket[1] < time.time(): ticket[:] = [secrets.token_hex(16), time.time() + 900]
    orders = [dict(o, book=b['book']) for o in b['trackedOrders']]
    return {'workshop': b['workshop'], 'book': b['book'], 'branchName': b['branchName'], 'ticketId': ticket[0], 'trackedSetHash': sha(json.dumps(orders, sort_keys=True)),
            'sequence': seq('tracked', b['workshop']), 'trackedOrders': orders, 'profile': {'liabilityAccount': b['liabilityAccount']}, **identity()}

def probe_ack(body):
    branch(body['workshop'])
    return {'ok': True, 'workshop': body['workshop'], 'observedAt': body['observedAt'], 'financialCapabilitiesEnabled': False}

def lease_state(lease):
    if lease['state'] == 'active' and lease['expiresAt'] < time.time(): lease.update(state='rejected', reason='lease_expired')
    return lease

def target_json(b, o):
    t = {'orderId': o['orderId'], 'reference': o['reference'], 'phone': o['phone'], 'packageCode': o['packageCode'], 'amountCents': o['amountCents'], 'book': b['book'],
         'bindingHash': sha(b['book'] + '|' + o['orderId'] + '|' + o['reference']), 'boundCashSaleKey': o['boundCashSaleKey'], 'boundPaymentKey': o['boundPaymentKey'],
         'trackedCreditNoteKeys': o['trackedCreditNoteKeys'], 'trackedRefundKeys': o['trackedRefundKeys'], 'refundRequests': o['refundRequests']}
    return json.dumps(t)

def batches(action, q, body):
    errors = [{'workshop': e['workshop'], 'book': e['book'], 'code': 'batch_mapping_unavailable'} for e in S['branchErrors']]
    if action == 'lease':
        for lease in S['leases'].values():
            if lease_state(lease)['state'] == 'active': return {'ok': True, 'schema': 3, 'coverageScope': 'leased_orders', 'idle': True, 'retryAfterSeconds': 15, 'branchErrors': errors}
        due = [b for b in S['branches'] if S['batchDone'].get(b['workshop'], 0) + 300 < time.time()]
        if not due: return {'ok': True, 'schema': 3, 'coverageScope': 'leased_orders', 'idle': True, 'retryAfterSeconds': 30, 'branchErrors': errors}
        b = due[0]; targets = [target_json(b, o) for o in b['trackedOrders']]
        members = [{'page': i, 'orderId': o['orderId'], 'targetHash': sha(t)} for i, (o, t) in enumerate(zip(b['trackedOrders'], targets))]
        number = seq('batch', b['workshop']) + 1; S['seq']['batch:' + b['workshop']] = number
        lease = {'leaseId': secrets.token_hex(16), 'workshop': b['workshop'], 'book': b['book'], 'sequence': number, 'expiresAt': int(time.time()) + 180,
                 'manifestHash': sha(''.join(m['targetHash'] for m in members)), 'members': members, 'targets': targets, 'state': 'active', 'reason': '', 'pages': {}, 'resultManifest': ''}
        S['leases'][lease['leaseId']] = lease
        return {'ok': True, 'schema': 3, 'coverageScope': 'leased_orders', 'idle': False, 'probeOnly': not members, **identity(), 'workshop': b['workshop'], 'book': b['book'],
                'leaseId': lease['leaseId'], 'sequence': number, 'profileRevision': 1, 'policyHash': sha(json.dumps({'liabilityAccount': b['liabilityAccount']})),
                'expiresAt': lease['expiresAt'], 'manifestHash': lease['manifestHash'], 'profile': {'liabilityAccount': b['liabilityAccount']}, 'members': members, 'branchErrors': errors}
    lease = S['leases'].get(q.get('leaseId') or (body or {}).get('leaseId'))
    if lease is None: raise Fail(404, 'lease_unknown')
    lease_state(lease)
    if action == 'targets':
        page = int(q['page']); return {'ok': True, 'schema': 3, 'leaseId': lease['leaseId'], 'page': page, 'targetHash': lease['members'][page]['targetHash'], 'targetJson': lease['targets'][page]}
    if action == 'ingest':
        if lease['state'] == 'rejected': return {'ok': True, 'schema': 3, 'leaseId': lease['leaseId'], 'complete': False, 'state': 'rejected', 'reason': lease['reason']}
        if body['manifestHash'] != lease['manifestHash'] or body['sequence'] != lease['sequence']: raise Fail(409, 'lease_binding_changed')
        lease['pages'][str(body['page'])] = sha(body['resultsJson']); lease['resultManifest'] = body['resultManifest']
        count = max(1, len(lease['members'])); hashes = [lease['pages'].get(str(i)) for i in range(count)]
        if None not in hashes and sha(''.join(hashes)) == lease['resultManifest']:
            lease['state'] = 'committed'; S['batchDone'][lease['workshop']] = time.time()
        return {'ok': True, 'schema': 3, 'leaseId': lease['leaseId'], 'page': body['page'], 'sequence': lease['sequence'], 'complete': lease['state'] == 'committed'}
    if action == 'status':
        return {'ok': True, 'schema': 3, 'leaseId': lease['leaseId'], 'state': lease['state'], 'reason': lease['reason'], 'sequence': lease['sequence'], 'manifestHash': lease['manifestHash'],
                'resultManifest': lease['resultManifest'], 'pages': [{'page': int(p), 'pageHash': h} for p, h in sorted(lease['pages'].items(), key=lambda x: int(x[0]))]}
    raise Fail(404, 'action_unknown')

def setup(action, body):
    if action == 'pending':
        return {'ok': True, 'schema': 1, 'requests': S['setupRequests'][:20], 'financialCapabilitiesEnabled': False}
    if action == 'ticket':
        request = [r for r in S['setupRequests'] if r['requestId'] == body['requestId'] and r['branchId'] == body['branchId']]
        if not request: raise Fail(409, 'setup_request_complete')
        now = int(time.time()); t = {'requestId': body['requestId'], 'ticketId': secrets.token_hex(16), 'branchId': body['branchId'], **identity(), 'book': branch(body['branchId'])['book'],
                                     'issuedAt': utc(now), 'expiresAt': utc(now + 300), 'contractHash': CONTRACT}
        S['setupTickets'][t['ticketId']] = dict(t, expires=now + 300, committed=False)
        return dict({'ok': True, 'schema': 1}, **t, financialCapabilitiesEnabled=False)
    if action == 'ingest':
        t = S['setupTickets'].get(body['ticketId'])
        if t is None: raise Fail(409, 'setup_ticket_binding_changed')
        if not t['committed']:
            if t['expires'] < time.time(): raise Fail(410, 'setup_ticket_expired')
            artifact = json.loads(body['artifactJson'])
            if artifact['book'] != t['book'] or artifact['contractHash'] != CONTRACT: raise Fail(409, 'setup_ticket_binding_changed')
            S['setupRequests'] = [r for r in S['setupRequests'] if r['requestId'] != t['requestId']]
        replay = t['committed']; t['committed'] = True
        return {'ok': True, 'ticketId': t['ticketId'], 'committed': True, 'replay': replay, 'financialCapabilitiesEnabled': False}
    raise Fail(404, 'action_unknown')

def answer(path, action, q, body, agent, key):
    if path == '/mccc-autocount-branches.php': return None
    if action == 'gift-pair':
        if body.get('code') != S['connectionCode']: raise Fail(403, 'pair_code_invalid')
        server_id = (S['server'] or {}).get('serverId') or ('srv-' + secrets.token_hex(6))
        S['server'] = {'serverId': server_id, 'key': body['key'], 'sourceHost': body['sourceHost'], 'instance': body['instance']}
        return {'ok': True, 'serverId': server_id}
    if not S['server'] or agent != S['server']['serverId'] or key != S['server']['key']: raise Fail(401, 'agent_unauthorized')
    if path == '/mccc-autocount-api.php':
        if action == 'gift-server-discovery': S['discovery'] = body; return {'ok': True, 'books': len(body['sources'])}
        if action == 'gift-server-config':
            return {'ok': True, **identity(), 'catalogueSchema': 2, 'profiles': [{'agentId': b['giftAgentId'], 'workshop': b['workshop'], 'branchName': b['branchName'], 'book': b['book'],
                    'location': b['location'], 'sequence': seq('gift', b['workshop']), 'codes': b['codes']} for b in S['branches']]}
        if action == 'gift-ingest':
            if body['sequence'] not in (seq('gift', body['workshop']), seq('gift', body['workshop']) + 1): raise Fail(409, 'sequence_differs')
            S['seq']['gift:' + branch(body['workshop'])['workshop']] = body['sequence']; return {'ok': True, 'sequence': body['sequence']}
        if action == 'gift-agent-status': return {'ok': True, 'sequence': seq('gift', q['workshop'])}
    if path in ('/collections-source.php', '/topup-source.php'):
        kind = 'collections' if path == '/collections-source.php' else 'topup'
        if action == 'config':
            return {'ok': True, 'schema': 1, **identity(), 'profiles': [{'workshop': b['workshop'], 'book': b['book'], 'branchName': b['branchName'], 'sequence': seq(kind, b['workshop']),
                    'coverageStart': b['collectionsStart'] if kind == 'collections' else '2026-09-25'} for b in S['branches']]}
        if action == 'ingest':
            return snapshot(kind, body, 'pageCount', 'rollupSha256' if kind == 'collections' else 'snapshotHash', 'events' if kind == 'collections' else 'rows')
        if action in ('diagnostics', 'lineage-diagnostics'):
            branch(body['workshop']); data = body['columnData'] if action == 'diagnostics' else body['metricsJson']
            ack = {'ok': True, 'workshop': body['workshop'], 'book': body['book'], 'checkedAt': body['checkedAt']}
            return dict(ack, columnsHash=sha(data), payloadHash=body['payloadHash']) if action == 'diagnostics' else dict(ack, metricsHash=sha(data))
    if path == '/loyalty-source-mirror.php':
        if action == 'config': return {'ok': True, 'schema': 2, **identity(), 'profiles': [tracked_profile(b) for b in S['branches']], 'branchErrors': S['branchErrors']}
        if action == 'branch-probe': return probe_ack(body)
        if action == 'ingest':
            b = branch(body['workshop'])
            if body['ticketId'] != b['ticket'][0] or b['ticket'][1] < time.time(): raise Fail(409, 'ticket_expired')
            return snapshot('tracked', body, 'pages', 'snapshotHash', 'payload')
    if path == '/loyalty-source-batches.php': return batches(action, q, body)
    if path == '/loyalty-setup-evidence-api.php': return setup(action, body)
    raise Fail(404, 'action_unknown')

def page():
    rows = ''.join('<tr><td>%s</td><td>%s</td><td>%s</td><td>%s</td><td>%d tracked orders</td></tr>' % (html.escape(b['branchName']), b['workshop'], b['book'], b['location'], len(b['trackedOrders'])) for b in S['branches'])
    server = S['server'] and 'Connected server: %s (%s\\%s)' % (S['server']['serverId'], S['server']['sourceHost'], S['server']['instance']) or 'No server connected yet.'
    return ('<!doctype html><title>CRM AutoCount setup (stand-in)</title><h1>AutoCount branch setup</h1><p>Connection code for a new server: <code id="connection-code">%s</code></p>'
            '<p>%s</p><table><tr><th>Branch</th><th>Workshop</th><th>Book</th><th>Location</th><th>Tracked</th></tr>%s</table>' % (S['connectionCode'], html.escape(server), rows))

class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    def log_message(self, *args): pass
    def do_GET(self): self.serve(None)
    def do_POST(self): self.serve(self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode('utf-8'))
    def serve(self, raw):
        url = urlparse(self.path); q = {k: v[0] for k, v in parse_qs(url.query).items()}; action = q.get('action', '')
        with LOCK:
            body = None
            try:
                body = json.loads(raw) if raw else None
                out, status = answer(url.path, action, q, body, self.headers.get('X-MCCC-Agent-Id'), self.headers.get('X-MCCC-Agent-Key')), 200
            except Fail as f: out, status = {'ok': False, 'code': f.code}, f.status
            except (KeyError, TypeError, ValueError, IndexError) as e: out, status = {'ok': False, 'code': 'request_invalid', 'detail': repr(e)}, 400
            S['received'] += 1
            record = {'at': utc(time.time()), 'host': self.headers.get('Host'), 'method': self.command, 'path': url.path, 'query': q, 'agentId': self.headers.get('X-MCCC-Agent-Id'),
                      'body': raw if raw and body is None else body, 'status': status, 'response': out}
            name = '%05d-%s-%s.json' % (S['received'], (self.headers.get('Host') or '').split(':')[0], (action or url.path.strip('/')).replace('&', '-'))
            json.dump(record, open(os.path.join(STATE_DIR, 'received', name), 'w'), indent=1)
            json.dump(S, open(STATE_FILE + '.new', 'w')); os.replace(STATE_FILE + '.new', STATE_FILE)
        data = (page() if out is None else json.dumps(out)).encode('utf-8')
        self.send_response(status); self.send_header('Content-Type', 'text/html; charset=utf-8' if out is None else 'application/json'); self.send_header('Content-Length', str(len(data)))
        self.end_headers(); self.wfile.write(data)

if __name__ == '__main__':
    os.makedirs(os.path.join(STATE_DIR, 'received'), exist_ok=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER); context.load_cert_chain(CERT, KEY)
    httpd = ThreadingHTTPServer(('127.0.0.1', 443), Handler); httpd.socket = context.wrap_socket(httpd.socket, server_side=True)
    httpd.serve_forever()
